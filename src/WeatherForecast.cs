/*
 * Holds one dated forecast whose Fahrenheit value is derived from Celsius.
 */
using System;

namespace BaseServices
{
    public class WeatherForecast
    {
        public DateTime Date { get; set; }

        public int TemperatureC { get; set; }

        /// <summary>
        /// Computed on each read and truncated: 20°C gives 20 / 0.5556 ≈ 35.997, cast to 35, so 67.
        /// </summary>
        public int TemperatureF => 32 + (int)(TemperatureC / 0.5556);

        public string Summary { get; set; }
    }
}
