/*
 * Deserializes a list of root entries nested as Roots and then a Root list, each entry carrying
 * Codice, Descrizione and Nome.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElveRel.Code.WebService_Layer
{
    public class GerarchiaListRootsModel
    {
        public Roots Roots { get; set; }
    }

    public class Roots
    {
        public List<Root> Root { get; set; }
    }

    public class Root
    {
        public string Codice { get; set; }
        public string Descrizione { get; set; }
        public string Nome { get; set; }
    }
}
