// Stand-in for LANNOLOR.Mike1D.Generic and .ResultDataAccess, the data model of result files:
// quantities, time steps, and data sets of nodes, catchments and reaches holding the values.
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Mike1D.Generic
{
    public interface IQuantity
    {
        string Id { get; }
        string Description { get; }
        EumQuantity EumQuantity { get; }
    }

    /// <summary>
    /// A quantity of a result: its id, description and unit.
    /// </summary>
    public class Quantity : IQuantity
    {
        public Quantity(string id, string description, string unitAbbreviation)
        {
            Id = id;
            Description = description;
            EumQuantity = new EumQuantity { UnitAbbreviation = unitAbbreviation };
        }

        public string Id { get; private set; }
        public string Description { get; private set; }
        public EumQuantity EumQuantity { get; private set; }
    }

    /// <summary>
    /// The unit of a quantity.
    /// </summary>
    public class EumQuantity
    {
        public string UnitAbbreviation { get; set; }
    }

    public class ListDateTimes : List<DateTime>
    {
    }
}

namespace LANNOLOR.Mike1D.ResultDataAccess
{
    public interface IResultData
    {
        IList<DateTime> TimesList { get; }
        Connection Connection { get; }
        IEnumerable<IQuantity> Quantities { get; }
        IEnumerable<IRes1DDataSet> DataSets { get; }
    }

    public interface IRes1DDataSet
    {
        string Id { get; }
        IList<IDataItem> DataItems { get; }
        IDataItem GetDataItem(IQuantity quantity);
    }

    public interface IRes1DNode : IRes1DDataSet
    {
    }

    public interface IRes1DCatchment : IRes1DDataSet
    {
    }

    public interface IRes1DReach : IRes1DDataSet
    {
        string Name { get; }
        IEnumerable<IRes1DGridPoint> GridPoints { get; }
    }

    public interface IRes1DGridPoint
    {
    }

    public interface IRes1DStructureGridPoint : IRes1DGridPoint
    {
        IList<string> StructureTypes { get; }
    }

    public interface IDataItem
    {
        IQuantity Quantity { get; }
        int NumberOfElements { get; }
        ITimeData TimeData { get; }
        IEnumerable<float> CreateTimeSeriesData(int element);
    }

    public interface ITimeData
    {
        int NumberOfTimeSteps { get; }
        float GetValue(int step, int element);
        void Add(params float[] values);
    }

    /// <summary>
    /// The results of a result file: its time steps, quantities and data sets.
    /// </summary>
    public class ResultData : IResultData
    {
        public ResultData(string filePath)
        {
            Connection = new Connection { FilePath = new FilePath { FullFilePath = filePath } };
            TimesList = new ListDateTimes();
            Quantities = new List<IQuantity>();
            DataSets = new List<IRes1DDataSet>();
        }

        public IList<DateTime> TimesList { get; private set; }
        public Connection Connection { get; private set; }
        public List<IQuantity> Quantities { get; private set; }
        public List<IRes1DDataSet> DataSets { get; private set; }
        IEnumerable<IQuantity> IResultData.Quantities { get { return Quantities; } }
        IEnumerable<IRes1DDataSet> IResultData.DataSets { get { return DataSets; } }
    }

    public class Connection
    {
        public FilePath FilePath { get; set; }
    }

    public class FilePath
    {
        public string FullFilePath { get; set; }
    }

    /// <summary>
    /// A data set of a result: its id and a data item for each quantity.
    /// </summary>
    public class Res1DDataSet : IRes1DDataSet
    {
        public Res1DDataSet()
        {
            DataItems = new List<IDataItem>();
        }

        public string Id { get; set; }
        public IList<IDataItem> DataItems { get; private set; }

        public IDataItem GetDataItem(IQuantity quantity)
        {
            return DataItems.FirstOrDefault(d => d.Quantity != null && d.Quantity.Id == quantity.Id);
        }
    }

    public class Res1DGlobalData : Res1DDataSet
    {
    }

    public class Res1DNode : Res1DDataSet, IRes1DNode
    {
    }

    public class Res1DCatchment : Res1DDataSet, IRes1DCatchment
    {
    }

    public class Res1DReach : Res1DDataSet, IRes1DReach
    {
        public Res1DReach()
        {
            GridPoints = new List<IRes1DGridPoint>();
        }

        public string Name { get; set; }
        public List<IRes1DGridPoint> GridPoints { get; private set; }
        IEnumerable<IRes1DGridPoint> IRes1DReach.GridPoints { get { return GridPoints; } }
    }

    public class Res1DGridPoint : IRes1DGridPoint
    {
    }

    public class Res1DStructureGridPoint : Res1DGridPoint, IRes1DStructureGridPoint
    {
        public Res1DStructureGridPoint(params string[] structureTypes)
        {
            StructureTypes = structureTypes.ToList();
        }

        public IList<string> StructureTypes { get; private set; }
    }

    /// <summary>
    /// The values of one quantity of a data set, a time step after another.
    /// </summary>
    public class DataItem : IDataItem
    {
        /// <param name="isDerived">Whether the item is derived from others; the stand-in keeps no such items apart.</param>
        public DataItem(bool isDerived)
        {
        }

        public IQuantity Quantity { get; set; }
        public ITimeData TimeData { get; set; }

        public int NumberOfElements
        {
            get { return ((TimeDataVector)TimeData).NumberOfElements; }
        }

        /// <summary>
        /// The values of one element at the steps that have one.
        /// </summary>
        public IEnumerable<float> CreateTimeSeriesData(int element)
        {
            return Enumerable.Range(0, TimeData.NumberOfTimeSteps).Select(s => TimeData.GetValue(s, element)).Where(v => !float.IsNaN(v)).ToList();
        }
    }

    /// <summary>
    /// The values of each time step for a number of elements (grid points); a step with no
    /// value gives NaN.
    /// </summary>
    public class TimeDataVector : ITimeData
    {
        private readonly List<float[]> _steps = new List<float[]>();

        public TimeDataVector(int numberOfElements)
        {
            NumberOfElements = numberOfElements;
        }

        public int NumberOfElements { get; private set; }

        public int NumberOfTimeSteps
        {
            get { return _steps.Count; }
        }

        public float GetValue(int step, int element)
        {
            float[] values = _steps[step];
            return element < values.Length ? values[element] : float.NaN;
        }

        /// <summary>
        /// Adds a time step with a value for each element; with none, a step with no value.
        /// </summary>
        public void Add(params float[] values)
        {
            _steps.Add(values);
        }
    }
}
