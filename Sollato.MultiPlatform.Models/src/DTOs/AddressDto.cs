/*
 * Carries an address both as one full string and as separate street, city, state, postal and
 * country parts, plus coordinates and a free-text details field.
 */
namespace Sollato.MultiPlatform.Models.DTOs
{
    public class AddressDto
    {
        public string FullAddress { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public string Details { get; set; }

        public string Street1 { get; set; }

        public string Street2 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string PostalCode { get; set; }

        public string CountryCode { get; set; }
    }
}
