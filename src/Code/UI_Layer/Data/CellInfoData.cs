using System;
using System.Collections.Generic;
using System.Linq;
using ElveRel.Code.WebService_Layer;

namespace ElveRel.Code.UI_Layer.Data
{
    public class CellInfoData
    {
        /// <summary>
        /// An array, not a list: the forms bind it as DataSource and cast it back to object[] to
        /// find a row's item by its index.
        /// </summary>
        public CellInfoRow[] Items { get; set; }

        public static explicit operator CellInfoData(List<RiferimentoOI> items)
        {
            return new CellInfoData
            {
                Items = items == null
                    ? new CellInfoRow[0]
                    : items.Where(i => i != null).Select(CellInfoRow.FromRiferimento).ToArray()
            };
        }
    }

    /// <summary>
    /// One grid row; property names are what the CellInfoColumns setting refers to.
    /// </summary>
    public class CellInfoRow
    {
        public string Id { get; set; }
        public string Value { get; set; }
        public string Modified_by { get; set; }
        public DateTime DataModifica { get; set; }
        public string Versione { get; set; }
        public string StatoVita { get; set; }
        public bool HasHistory { get; set; }
        public Utente UserInfo { get; set; }

        public static CellInfoRow FromRiferimento(RiferimentoOI item)
        {
            return new CellInfoRow
            {
                Id = item.Id,
                Value = JoinContenuto(item.NaturaOI),
                Modified_by = item.ModifiedBy,
                DataModifica = item.DataModifica,
                Versione = item.Versione,
                StatoVita = item.StatoVita,
                HasHistory = item.StoricoCount > 0
            };
        }

        /// <summary>
        /// Joined with "\n", Excel's in-cell line break, so text split into several elements reads
        /// back as the cell text it came from and FormCellInfo's comparison with the cell holds.
        /// Never null: FormCellInfo calls ToString on the value.
        /// </summary>
        private static string JoinContenuto(NaturaOI natura)
        {
            var componenti = natura?.Flusso?.Componente;
            if (componenti == null)
            {
                return string.Empty;
            }

            var contents = componenti
                .Where(c => c?.BloccoTesto?.Paragrafo != null)
                .SelectMany(c => c.BloccoTesto.Paragrafo)
                .Where(p => p?.Elemento != null)
                .SelectMany(p => p.Elemento)
                .Where(e => e?.Contenuto != null)
                .Select(e => e.Contenuto);
            return string.Join("\n", contents);
        }
    }
}
