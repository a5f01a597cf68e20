/*
 * Bundles seven related document parts into one object for JSON. Each part has its own type
 * parameter, so the same container can carry different record types. The attributes fix the JSON
 * keys: spDoc, spiDoc, spaDoc, spTaxDoc, spbDoc, spvDoc, spcDoc.
 */
using BaseServices.Util;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class PostSPDocWithCartable<S, I, A, T, B, V,C>
    {
        /// <summary>
        /// Newtonsoft.Json uses this empty constructor when deserializing and then fills the object
        /// through the property setters.
        /// </summary>
        public PostSPDocWithCartable()
        { }
        /// <summary>
        /// The two lists are stored by reference, not copied, so later changes to the caller's
        /// lists show up here; null arguments stay null.
        /// </summary>
        public PostSPDocWithCartable(S spDoc, I spiDoc, List<A> spaDoc, List<T> spTaxDoc, B spbDoc, V spvDoc, C spcDoc)
        {
            SPDoc = spDoc;
            SPIDoc = spiDoc;
            SPADoc = spaDoc;
            SPTaxDoc = spTaxDoc;
            SPBDoc = spbDoc;
            SPVDoc = spvDoc;
            SPCDoc = spcDoc;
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
        [JsonProperty("spcDoc")]
        public C SPCDoc { get; set; }
    }
}
