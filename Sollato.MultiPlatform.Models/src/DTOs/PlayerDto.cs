/*
 * Joins an ad with its inventory context and flattens them into a key-value configuration for
 * programmatic playback.
 */
using System.Collections.Generic;
using Sollato.MultiPlatform.Models.PlayerEntities;

namespace Sollato.MultiPlatform.Models.DTOs
{
    public class PlayerDto
    {
        public AdDto Advertisement { get; set; }
        public InventoryContextDto InventoryContext { get; set; }

        /// <summary>
        /// Always adds "inventory" and "uuid". For a programmatic ad it also adds both replacement
        /// fields and then every ProgrammaticParameters entry. Dictionary.Add throws on a repeated
        /// key, so a parameter that reuses one of the four fixed keys throws. A null Advertisement
        /// throws, and so do null parameters on a programmatic ad.
        /// </summary>
        public Dictionary<string, object> GetProgrammaticConfiguration()
        {
            var programmaticConfiguration = new Dictionary<string, object>();
            programmaticConfiguration.Add("inventory", this.InventoryContext);
            programmaticConfiguration.Add("uuid", this.Advertisement.Id);
            if (Advertisement.IsProgrammatic)
            {
                programmaticConfiguration.Add("replacementMediaUrl", this.Advertisement.ReplacementMediaUrl);
                programmaticConfiguration.Add("replacementMediaType", this.Advertisement.ReplacementMediaType);
                foreach (var configEntry in Advertisement.ProgrammaticParameters)
                {
                    programmaticConfiguration.Add(configEntry.Key, configEntry.Value);
                }
            }

            return programmaticConfiguration;
        }
    }
}
