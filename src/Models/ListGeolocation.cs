/*
 * Wraps a list of CitiesGeolocation entries under the property name geolocation.
 */
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class ListGeolocation : BaseModel
    {
        public List<CitiesGeolocation> geolocation { get; set; }
    }
}
