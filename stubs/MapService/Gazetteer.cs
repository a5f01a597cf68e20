// The map service stand-in's gazetteer: a few named places in Iran with their real coordinates,
// the answers of its reverse geocoding and search.
namespace MapServiceStandIn
{
    public record Place(string Name, string Latin, string Type, string Neighbourhood, string City, string State,
        string MunicipalityZone, bool InTrafficZone, double Latitude, double Longitude);

    public static class Gazetteer
    {
        public static readonly Place[] Places =
        {
            new("برج آزادی", "Azadi Tower", "tourism", "آزادی", "تهران", "استان تهران", "9", false, 35.6997, 51.3380),
            new("برج میلاد", "Milad Tower", "tourism", "کوی نصر", "تهران", "استان تهران", "2", false, 35.7448, 51.3753),
            new("میدان تجریش", "Tajrish Square", "square", "تجریش", "تهران", "استان تهران", "1", false, 35.8040, 51.4335),
            new("میدان انقلاب", "Enghelab Square", "square", "انقلاب", "تهران", "استان تهران", "6", true, 35.7010, 51.3910),
            new("میدان ونک", "Vanak Square", "square", "ونک", "تهران", "استان تهران", "3", false, 35.7574, 51.4100),
            new("بازار بزرگ تهران", "Tehran Grand Bazaar", "shopping", "بازار", "تهران", "استان تهران", "12", true, 35.6725, 51.4200),
            new("میدان نقش جهان", "Naqsh-e Jahan Square", "tourism", "نقش جهان", "اصفهان", "استان اصفهان", "3", false, 32.6575, 51.6778),
            new("سی و سه پل", "Si-o-se-pol", "tourism", "سی و سه پل", "اصفهان", "استان اصفهان", "5", false, 32.6443, 51.6670),
            new("آرامگاه حافظ", "Tomb of Hafez", "tourism", "حافظیه", "شیراز", "استان فارس", "3", false, 29.6258, 52.5486),
            new("ارگ کریم خان", "Arg of Karim Khan", "tourism", "شهرداری", "شیراز", "استان فارس", "8", false, 29.6175, 52.5430),
            new("حرم امام رضا", "Imam Reza Shrine", "religious", "حرم", "مشهد", "استان خراسان رضوی", "ثامن", true, 36.2880, 59.6157),
            new("بازار تبریز", "Tabriz Bazaar", "shopping", "بازار", "تبریز", "استان آذربایجان شرقی", "8", false, 38.0808, 46.2925),
        };

        /// <summary>Great-circle distance in metres.</summary>
        public static double Distance(double lat1, double lng1, double lat2, double lng2)
        {
            double r(double d) => d * Math.PI / 180;
            double a = Math.Pow(Math.Sin(r(lat2 - lat1) / 2), 2) +
                       Math.Cos(r(lat1)) * Math.Cos(r(lat2)) * Math.Pow(Math.Sin(r(lng2 - lng1) / 2), 2);
            return 6371000 * 2 * Math.Asin(Math.Sqrt(a));
        }

        public static Place Nearest(double lat, double lng) =>
            Places.OrderBy(p => Distance(lat, lng, p.Latitude, p.Longitude)).First();

        /// <summary>Places whose Persian or Latin name holds the term (any case), nearest first.</summary>
        public static IEnumerable<Place> Search(string term, double lat, double lng) =>
            term.Length == 0 ? Enumerable.Empty<Place>() :
            Places.Where(p => p.Name.Contains(term) || p.Latin.Contains(term, StringComparison.OrdinalIgnoreCase))
                  .OrderBy(p => Distance(lat, lng, p.Latitude, p.Longitude));
    }
}
