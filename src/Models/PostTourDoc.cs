/*
 * Generic envelope pairing one tour document of type T with a list of documents of type A,
 * serialized under the keys tourDoc and taDoc.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class PostTourDoc<T,A>
    {
        public PostTourDoc()
        {

        }
        public PostTourDoc(T tourDoc, List<A> taDoc)
        {
            TourDoc = tourDoc;
            TADoc = taDoc;
        }

        [JsonProperty("tourDoc")]
        public T TourDoc { get; set; }

        [JsonProperty("taDoc")]
        public List<A> TADoc { get; set; }
    }
}
