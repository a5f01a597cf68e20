/*
 * Holds the same five parts as PostSODoc plus a sixth, SOCDoc of type C under the key socDoc. It
 * does not inherit from PostSODoc, so the two classes share no code.
 */
using BaseServices.Util;
using Newtonsoft.Json;

namespace BaseServices.Models
{
    public class PostSODocWithCartable<S,I,A,B,V,C>
    {
        public PostSODocWithCartable()
        {
        }

        /// <summary>
        /// Assigns the six arguments in order. None is checked, so a null part stays null.
        /// </summary>
        public PostSODocWithCartable(S soDoc, I soiDoc, List<A> soaDoc, B sobDoc, V sovDoc, C socDoc)
        {
            SODoc = soDoc;
            SOIDoc = soiDoc;
            SOADoc = soaDoc;
            SOBDoc = sobDoc;
            SOVDoc = sovDoc;
            SOCDoc = socDoc;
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
        [JsonProperty("socDoc")]
        public C SOCDoc { get; set; }
    }
}
