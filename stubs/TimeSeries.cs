// Stand-in for the time series file reader (LANNOLOR.ResultPresenter.ResultDataService and
// LANNOLOR.Services.TimeSeries). The binary file format is not rebuilt: the stand-in reads a
// plain text time series file instead, laid out as follows (tab-separated, invariant culture):
//
//   Time<TAB>Id|Quantity|Unit<TAB>Id|Quantity|Unit ...      (one header line, one column an item)
//   2026-01-01T00:00:00<TAB>1.5<TAB>0.25                    (one line a time step)
//   2026-01-01T00:05:00<TAB><TAB>0.5                        (an empty field: no value at that step)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.ResultPresenter.ResultDataService.Interface;

namespace LANNOLOR.ResultPresenter.ResultDataService.Interface
{
    /// <summary>
    /// An item of a time series file: its id and quantity.
    /// </summary>
    public class TsItemSet
    {
        public string Id { get; set; }
        public IQuantity Q { get; set; }
    }
}

namespace LANNOLOR.ResultPresenter.ResultDataService
{
    /// <summary>
    /// A time series file: its time steps, its items, and the values of each item.
    /// </summary>
    public class ResultDatasetDfs0
    {
        private readonly List<DateTime> _dateTimes = new List<DateTime>();
        private readonly List<TsItemSet> _items = new List<TsItemSet>();

        public ResultDatasetDfs0(string path)
        {
            TsDataService = new TsDataService();
            string[] lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray();
            Dictionary<string, IQuantity> quantities = new Dictionary<string, IQuantity>();
            foreach (string header in lines[0].Split('\t').Skip(1))
            {
                string[] parts = header.Split('|');
                string key = parts[1] + "|" + parts[2];
                if (!quantities.ContainsKey(key))
                {
                    quantities[key] = new Quantity(parts[1], parts[1], parts[2]);
                }
                _items.Add(new TsItemSet { Id = parts[0], Q = quantities[key] });
                TsDataService.Series[parts[0]] = new TsSeries();
            }
            foreach (string line in lines.Skip(1))
            {
                string[] fields = line.Split('\t');
                _dateTimes.Add(DateTime.Parse(fields[0], CultureInfo.InvariantCulture));
                for (int i = 0; i < _items.Count; i++)
                {
                    string field = i + 1 < fields.Length ? fields[i + 1].Trim() : string.Empty;
                    TsDataService.Series[_items[i].Id].Data.Values.Add(field.Length == 0 ? (double?)null : double.Parse(field, CultureInfo.InvariantCulture));
                }
            }
        }

        public TsDataService TsDataService { get; private set; }

        /// <param name="localTime">Whether the times are wanted in local time; the file holds them as they are shown.</param>
        public IList<DateTime> GetDateTimes(bool localTime)
        {
            return new List<DateTime>(_dateTimes);
        }

        public IEnumerable<TsItemSet> GetTsItemSet()
        {
            return _items;
        }
    }

    /// <summary>
    /// The series of a file by item id.
    /// </summary>
    public class TsDataService
    {
        public TsDataService()
        {
            Series = new Dictionary<string, TsSeries>();
        }

        public Dictionary<string, TsSeries> Series { get; private set; }

        public TsSeries Get(string id)
        {
            return Series[id];
        }
    }

    public class TsSeries
    {
        public TsSeries()
        {
            Data = new TsData();
        }

        public TsData Data { get; private set; }
    }

    /// <summary>
    /// The values of a series, one a time step, null where the file has none.
    /// </summary>
    public class TsData
    {
        public TsData()
        {
            Values = new List<double?>();
        }

        public List<double?> Values { get; private set; }
    }
}

namespace LANNOLOR.Services.TimeSeries
{
    /// <summary>
    /// A time series file and the time steps wanted of it (empty: those of the file).
    /// </summary>
    public class TsFileProperties
    {
        public TsFileProperties()
        {
            DateTimes = new List<DateTime>();
        }

        public string FilePath { get; set; }
        public IList<DateTime> DateTimes { get; set; }
    }
}
