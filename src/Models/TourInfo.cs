/*
 * Bundles a tour with its start and end GeoLocation records and three more values, an AssignedNow
 * integer and the Assigned and Editable booleans, all set by the single constructor.
 */
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class TourInfo : BaseModel
    {
        /// <summary>
        /// Every value is stored as passed; nothing checks that the geolocations match the tour's
        /// SGId and EGId or that AssignedNow agrees with Assigned.
        /// </summary>
        public TourInfo(Tour tour, GeoLocation startGeolocation, GeoLocation endGeolocation, int assignedNow, bool assigned, bool editable)
        {
            this.Tour = tour;
            this.StartGeolocation = startGeolocation;
            this.EndGeolocation = endGeolocation;
            AssignedNow = assignedNow;
            Assigned = assigned;
            Editable = editable;
        }

        [JsonProperty("Tour")]
        public Tour Tour { get; set; }

        [JsonProperty("StartGeolocation")]
        public GeoLocation StartGeolocation { get; set; }

        [JsonProperty("EndGeolocation")]
        public GeoLocation EndGeolocation { get; set; }

        [JsonProperty("AssignedNow")]
        public int AssignedNow { get; set; }

        [JsonProperty("Assigned")]
        public bool Assigned { get; set; }

        [JsonProperty("Editable")]
        public bool Editable { get; set; }
    }
}
