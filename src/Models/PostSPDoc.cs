using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
        public class PostSPDoc<S,I,A,T,B,V>
        {
            public PostSPDoc()
            {
            }

            /// <summary>
            /// Argument order matters here: spaDoc and spTaxDoc are both lists, so passing them
            /// swapped still compiles whenever A and T are the same type.
            /// </summary>
            public PostSPDoc(S spDoc, I spiDoc, List<A> spaDoc, List<T> spTaxDoc, B spbDoc, V spvDoc)
            {
                SPDoc = spDoc;
                SPIDoc = spiDoc;
                SPADoc = spaDoc;
                SPTaxDoc = spTaxDoc;
                SPBDoc = spbDoc;
                SPVDoc = spvDoc;
        }

            [JsonProperty("spDoc")]
            public S SPDoc { get; set; }
            [JsonProperty("spiDoc")]
            public I SPIDoc { get; set; }
            [JsonProperty("spaDoc")]
            public List<A> SPADoc { get; set; }
            [JsonProperty("spTaxDoc")]
            public List<T> SPTaxDoc { get; set; }
            [JsonProperty("spbDoc")]
            public B SPBDoc { get; set; }
            [JsonProperty("spvDoc")]
            public V SPVDoc { get; set; }
        }
}
