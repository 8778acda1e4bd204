/*
 * Declares playback control: an advertisement fetch for a given time whose settings update
 * defaults to on, a continue check, and connection by API key.
 */
using Sollato.MultiPlatform.Models.DTOs;
using System;
using System.Threading.Tasks;

namespace Sollato.MultiPlatform.PlayerCore.Interfaces
{
    public interface IPlaybackManager
    {
        Task<PlayerDto> GetCurrentAdvertisementsForPlayout(DateTime currentDateTime, bool updateSettings = true);

        bool ContinuePlayback();

        Task InitializeConnection(string apiKey);
    }
}
