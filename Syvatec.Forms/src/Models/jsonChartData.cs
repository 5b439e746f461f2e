/*
 * A single chart point: a label, a timestamp and two lists of nullable values, either of which may
 * contain gaps.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Syvatec.Forms.Extensions;
using Syvatec.Forms.Helpers;

namespace Syvatec.Forms.Models
{
    public class jsonChartData
    {
        public string label { get; set; }
        public DateTime datetime { get; set; }
        public List<double?> values { get; set; }
        public List<double?> comparevalues { get; set; }
    }
}
