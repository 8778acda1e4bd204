/*
 * Implements a FluentScheduler job that logs the current UTC time and then sends a RESET_PLAYER
 * command through the injected command manager, blocking until that command completes.
 */
using FluentScheduler;
using Sollato.MultiPlatform.Models.PlayerEntities;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Microsoft.Extensions.Logging;
using System;

namespace Sollato.MultiPlatform.PlayerCore.Jobs
{
    public class ResetPlayerJob : IJob
    {
        private readonly ICommandManager _commandManager;
        private readonly ILogger<ResetPlayerJob> _logger;

        public ResetPlayerJob(ICommandManager commandManager, ILogger<ResetPlayerJob> logger)
        {
            _commandManager = commandManager;
            _logger = logger;
        }

        public void Execute()
        {
            _logger.LogInformation($"Executing player reset job. Now is {DateTime.UtcNow} UTC.");
            // Execute is synchronous, so the job waits on the returned awaitable here. GetResult
            // rethrows any failure from the command directly instead of wrapping it.
            _commandManager.HandleCommand(PlayerCommandType.RESET_PLAYER).GetAwaiter().GetResult();
        }
    }
}
