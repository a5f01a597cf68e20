/*
 * Bundles five related parts under fixed camelCase JSON keys, one of them a list. The caller picks
 * each part's type through the generic parameters S, I, A, B and V.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
        public class PostSODoc<S,I,A,B,V>
        {
            public PostSODoc()
            {
            }

            /// <summary>
            /// Only SOADoc is a List. The constructor stores the passed list reference, so later
            /// changes to the caller's list show up here.
            /// </summary>
            public PostSODoc(S soDoc, I soiDoc, List<A> soaDoc, B sobDoc, V sovDoc)
            {
                SODoc = soDoc;
                SOIDoc = soiDoc;
                SOADoc = soaDoc;
                SOBDoc = sobDoc;
                SOVDoc = sovDoc;
            }

            [JsonProperty("soDoc")]
            public S SODoc { get; set; }
            [JsonProperty("soiDoc")]
            public I SOIDoc { get; set; }
            [JsonProperty("soaDoc")]
            public List<A> SOADoc { get; set; }
            [JsonProperty("sobDoc")]
            public B SOBDoc { get; set; }
            [JsonProperty("sovDoc")]
            public V SOVDoc { get; set; }
    }
}
