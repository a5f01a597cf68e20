/*
 * Pairs one SPFactor header with its list of SPArticle rows; the constructor stores both
 * references as given, null included.
 */
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class Factor
    {
        public SPFactor sPFactor { get; set; }

        public List<SPArticle> sPArticles { get; set; }

        public Factor(SPFactor sPFactor, List<SPArticle> sPArticles)
        {
            this.sPFactor = sPFactor;
            this.sPArticles = sPArticles;
        }
    }
}
