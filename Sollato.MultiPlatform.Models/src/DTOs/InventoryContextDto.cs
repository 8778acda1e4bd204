/*
 * Describes an inventory location with its address, timezone, orientation and free string
 * attributes. PlayerDto passes it whole under the "inventory" key of its programmatic
 * configuration.
 */
using System.Collections.Generic;

namespace Sollato.MultiPlatform.Models.DTOs
{
    public class InventoryContextDto
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public AddressDto Address { get; set; }

        public string Type { get; set; }

        public string Status { get; set; }

        public string Timezone { get; set; }

        public string Orientation { get; set; }

        public Dictionary<string, string> Attributes { get; set; }

    }
}
