/*
 * Holds an options string alongside a list of integer pairs.
 */
using System;
using System.Collections.Generic;

namespace BaseServices.Models
{
    public class OptionModel
    {
        public String options { get; set; }
        public List<Tuple<int, int>> Data { get; set; }
    }
}
