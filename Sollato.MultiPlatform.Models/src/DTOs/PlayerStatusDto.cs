/*
 * Reports a player's registration, activity, playlist, organization and minute offset.
 * IsRegistrationNeeded stores nothing of its own and is always the opposite of IsRegistered.
 */
namespace Sollato.MultiPlatform.Models.DTOs
{
    public class PlayerStatusDto
    {
        public string InventoryId { get; set; }

        public string PlaylistId { get; set; }

        public bool IsRegistered { get; set; }

        public bool IsRegistrationNeeded { get => !IsRegistered; }

        public bool IsActive { get; set; }

        public bool Commands { get; set; }

        public string UniqueCode { get; set; }
        
        public bool HasDeSyncProtection { get; set; }
        
        public int OrganizationId { get; set; }
        
        public int OffsetInMinutes { get; set; }
    }
}
