/*
 * Holds a deserialized response with Count, Start and End beside an Ekbs wrapper, whose Ekb list
 * has one entry per code. Newtonsoft matches the unattributed properties to JSON names
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElveRel.Code.WebService_Layer
{
    public class RicercaCodiceEKBSOUTModel
    {
        public int Count { get; set; }
        public int Start { get; set; }
        public int End { get; set; }
        public Ekbs Ekbs { get; set; }
    }

    public class Ekbs
    {
        public List<Ekb> Ekb { get; set; }
    }

    public class Ekb
    {
        public string Codice { get; set; }
        /// <summary>
        /// DataCreazione and DataModifica are non-nullable DateTime. A missing field leaves
        /// DateTime.MinValue, and a JSON null fails deserialization.
        /// </summary>
        [JsonProperty("data_creazione")]
        public DateTime DataCreazione { get; set; }
        [JsonProperty("data_modifica")]
        public DateTime DataModifica { get; set; }
        [JsonProperty("modified_by")]
        public string ModifiedBy { get; set; }
        public bool SelfGeneratedCode { get; set; }
        [JsonProperty("stato_vita")]
        public string StatoVita { get; set; }
        [JsonProperty("stato_lavorazione")]
        public string StatoLavorazione { get; set; }
        public string Tipo { get; set; }
    }
}
