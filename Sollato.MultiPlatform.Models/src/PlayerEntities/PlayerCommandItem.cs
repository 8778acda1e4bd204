/*
 * One player command: type and status strings plus string parameters, with nullable reference
 * warnings turned off.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace Sollato.MultiPlatform.Models.PlayerEntities
{
    public class PlayerCommandItem
    {
        public string Type { get; set; }
        public string Status { get; set; }
        public List<string> Params { get; set; }
    }
}
