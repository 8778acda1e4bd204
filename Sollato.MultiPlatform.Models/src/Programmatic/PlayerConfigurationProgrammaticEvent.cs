/*
 * A programmatic event that carries the player's configuration. Its Uuid, ReplacementMediaUrl,
 * ReplacementMediaType and Inventory fields match the keys that
 * PlayerDto.GetProgrammaticConfiguration builds. Fields without JsonProperty take their JSON names
 * from the serializer settings.
 */
using Sollato.MultiPlatform.Models.DTOs;

namespace Sollato.MultiPlatform.Models.Programmatic
{
    public class PlayerConfigurationProgrammaticEvent : BaseProgrammaticEvent
    {
        public string Uuid { get; set; }

        public string ReplacementMediaUrl { get; set; }

        public string ReplacementMediaType { get; set; }

        public string CampaignId { get; set; }

        public int? DefaultImpressionsMultiplier { get; set; }

        public string Domain { get; set; }

        public string Url { get; set; }

        public InventoryContextDto Inventory { get; set; }

        public string PlayerId { get; set; }

        public string CreativeId { get; set; }

        public string OrgId { get; set; }
    }
}
