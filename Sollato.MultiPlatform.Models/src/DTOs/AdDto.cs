/*
 * Describes one scheduled ad play: where its media lives and what type it is, how long it runs,
 * its start and end times, its ids, and the data for a programmatic replacement. PlayerDto reads
 * Id, IsProgrammatic, the replacement fields and ProgrammaticParameters from it when it builds the
 * programmatic configuration.
 */
using System;
using System.Collections.Generic;
using Sollato.MultiPlatform.Models.PlayerEntities;

namespace Sollato.MultiPlatform.Models.DTOs
{
    public class AdDto
    {
        public string Url { get; set; }
        public double Length { get; set; }
        public string MediaType { get; set; }
        public DateTime PlayTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Id { get; set; }
        public string CreativeId { get; set; }
        public string CampaignId { get; set; }
        public string GoalId { get; set; }
        public bool IsFallback { get; set; }
        public bool IsProgrammatic { get; set; }
        public Dictionary<string, string> ProgrammaticParameters { get; set; }

        public string ReplacementMediaUrl { get; set; }

        public string ReplacementMediaType { get; set; }

        /// <summary>
        /// Builds a 10-second image ad that starts at the local clock's now and ends 10 seconds
        /// later. It points at the given path, has IsFallback set and leaves IsProgrammatic false
        /// and ProgrammaticParameters null.
        /// </summary>
        public static AdDto SystemFallback(string staticFallbackPath)
        {
            var playTime = DateTime.Now;
            return new AdDto
            {
                MediaType = "IMAGE",
                Length = 10,
                PlayTime = playTime,
                EndTime = playTime.AddSeconds(10),
                Url = staticFallbackPath,
                CreativeId = Constants.EmptyMongoObjectId,
                Id = Constants.EmptyMongoObjectId,
                CampaignId = Constants.EmptyMongoObjectId,
                GoalId = Constants.EmptyMongoObjectId,
                IsFallback = true
            };
        }

        public CreativeType GetCreativeType()
        {
            // The parse ignores case. A null MediaType, or one that names no CreativeType member,
            // makes Enum.Parse throw.
            return (CreativeType)Enum.Parse(typeof(CreativeType), MediaType, true);
        }
    }
}
