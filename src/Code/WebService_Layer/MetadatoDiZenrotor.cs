/*
 * Two list responses share the RiferimentoOI record, whose NaturaOI holds a nested text tree.
 * Flusso holds Componente entries, each with a BloccoTesto of Paragrafo entries, and each
 * Paragrafo holds Elemento entries that may carry a Testo. Every level is a class or a list, so a
 * level missing from the JSON comes back null and readers must check each step.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElveRel.Code.WebService_Layer
{
    public class CercaFullMetadataModel
    {
        public List<RiferimentoOI> Items { get; set; }
    }

    public class StoricoAsOiListModel
    {
        public List<RiferimentoOI> Items { get; set; }
    }

    public class RiferimentoOI
    {
        /// <summary>
        /// The JSON "_id" field lands here, kept apart from Id, which Newtonsoft matches to an id
        /// field by name.
        /// </summary>
        [JsonProperty("_id")]
        public string UnderscoreId { get; set; }
        public string Lang { get; set; }
        public string Mode { get; set; }
        public string MinOcc { get; set; }
        public string MaxOcc { get; set; }
        public string Controllo { get; set; }
        [JsonProperty("modified_by")]
        public string ModifiedBy { get; set; }
        [JsonProperty("created_by")]
        public string CreatedBy { get; set; }
        /// <summary>
        /// StoricoCount is a number, while MinOcc and MaxOcc arrive as strings and are not parsed
        /// here.
        /// </summary>
        public int StoricoCount { get; set; }
        public string Mandante { get; set; }
        public string Id { get; set; }
        public string Versione { get; set; }
        [JsonProperty("stato_vita")]
        public string StatoVita { get; set; }
        [JsonProperty("stato_lavorazione")]
        public string StatoLavorazione { get; set; }
        [JsonProperty("data_modifica")]
        public DateTime DataModifica { get; set; }
        [JsonProperty("data_creazione")]
        public DateTime DataCreazione { get; set; }
        public string Tipo { get; set; }
        public string Categoria { get; set; }
        public string Descrizione { get; set; }
        /// <summary>
        /// Codice is a list here, unlike the single-string Codice of Root and Ekb.
        /// </summary>
        public List<string> Codice { get; set; }
        public NaturaOI NaturaOI { get; set; }
    }

    public class NaturaOI
    {
        public string Lang { get; set; }
        public Flusso Flusso { get; set; }
    }

    public class Flusso
    {
        public List<Componente> Componente { get; set; }
    }

    public class Componente
    {
        [JsonProperty("blocco_testo")]
        public BloccoTesto BloccoTesto { get; set; }
    }

    public class BloccoTesto
    {
        public string Tipo { get; set; }
        public List<Paragrafo> Paragrafo { get; set; }
    }

    public class Paragrafo
    {
        public string Tipo { get; set; }
        public List<Elemento> Elemento { get; set; }
    }

    public class Elemento
    {
        public string Tipo { get; set; }
        public string Contenuto { get; set; }
        public string Metadato { get; set; }
        public Testo Testo { get; set; }
    }
    public class Testo
    {
        public string UNI { get; set; }
    }
}
