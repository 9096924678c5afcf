// Stand-in for the host application's scenario engine: the scenario tree, the alternative groups
// and the differences that the host records for two scenarios or two alternatives.
using System.Collections.Generic;
using System.Linq;

namespace LANNOLOR.Amelia.DataModule.Interface.Services
{
    public interface IScenarioManager
    {
        IScenario ActiveScenario { get; }
        IScenario BaseScenario { get; }
        List<IAlternativeGroup> AlternativeGroups { get; }
        List<string> GetScenarios();
        IScenario FindScenarioByName(string name);
    }

    public interface IScenario
    {
        string Id { get; }
        string Name { get; }
        bool IsActive { get; }
        string Comment { get; }
        IScenario Parent { get; }
        IEnumerable<IScenario> Children { get; }
        bool ContainsAlternative(IAlternative alternative);
    }

    public interface IAlternativeGroup
    {
        string Name { get; }
        IAlternative BaseAlternative { get; }
        IAlternative ActiveAlternative { get; }
        IEnumerable<string> Tables { get; }
    }

    public interface IAlternative
    {
        string Name { get; }
        bool IsActive { get; }
        string Comment { get; }
        IAlternative Parent { get; }
        IEnumerable<IAlternative> Children { get; }
        IAlternative FindInChildren(string name);
    }

    public interface IScenarioDifferenceData
    {
        List<IScenarioDifferenceItem> ChangedFields { get; }
        List<IScenarioDifferenceRow> RowsOnlyInScenario1 { get; }
        List<IScenarioDifferenceRow> RowsOnlyInScenario2 { get; }
    }

    public interface IScenarioDifferenceItem
    {
        string TableName { get; }
        string FieldName { get; }
        string MUID { get; }
        object ValueInScenario1 { get; }
        object ValueInScenario2 { get; }
    }

    public interface IScenarioDifferenceRow
    {
        string TableName { get; }
        string MUID { get; }
        RowValues Data { get; }
    }

    /// <summary>
    /// The scenario tree and the alternative groups.
    /// </summary>
    public class ScenarioManager : IScenarioManager
    {
        public ScenarioManager()
        {
            AlternativeGroups = new List<IAlternativeGroup>();
        }

        public IScenario ActiveScenario { get; set; }
        public IScenario BaseScenario { get; set; }
        public List<IAlternativeGroup> AlternativeGroups { get; private set; }

        /// <summary>
        /// The names of all scenarios, each before its children.
        /// </summary>
        public List<string> GetScenarios()
        {
            List<string> names = new List<string>();
            Collect(BaseScenario, names);
            return names;
        }

        public IScenario FindScenarioByName(string name)
        {
            return Find(BaseScenario, name);
        }

        private static void Collect(IScenario scenario, List<string> names)
        {
            if (scenario == null)
            {
                return;
            }
            names.Add(scenario.Name);
            foreach (IScenario child in scenario.Children)
            {
                Collect(child, names);
            }
        }

        private static IScenario Find(IScenario scenario, string name)
        {
            if (scenario == null || scenario.Name == name)
            {
                return scenario;
            }
            return scenario.Children.Select(c => Find(c, name)).FirstOrDefault(s => s != null);
        }
    }

    /// <summary>
    /// A scenario: one alternative of each group.
    /// </summary>
    public class Scenario : IScenario
    {
        private readonly List<IScenario> _children = new List<IScenario>();

        public Scenario(string id, string name, Scenario parent = null)
        {
            Id = id;
            Name = name;
            Parent = parent;
            Comment = string.Empty;
            Alternatives = new List<IAlternative>();
            if (parent != null)
            {
                parent._children.Add(this);
            }
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool IsActive { get; set; }
        public string Comment { get; set; }
        public IScenario Parent { get; private set; }
        public IEnumerable<IScenario> Children { get { return _children; } }
        public List<IAlternative> Alternatives { get; private set; }

        public bool ContainsAlternative(IAlternative alternative)
        {
            return Alternatives.Contains(alternative);
        }
    }

    /// <summary>
    /// A group of alternatives and the tables they hold.
    /// </summary>
    public class AlternativeGroup : IAlternativeGroup
    {
        public AlternativeGroup(string name, IAlternative baseAlternative)
        {
            Name = name;
            BaseAlternative = baseAlternative;
            ActiveAlternative = baseAlternative;
            Tables = new List<string>();
        }

        public string Name { get; private set; }
        public IAlternative BaseAlternative { get; private set; }
        public IAlternative ActiveAlternative { get; set; }
        public List<string> Tables { get; private set; }
        IEnumerable<string> IAlternativeGroup.Tables { get { return Tables; } }
    }

    /// <summary>
    /// An alternative of a group, and the alternatives derived from it.
    /// </summary>
    public class Alternative : IAlternative
    {
        private readonly List<IAlternative> _children = new List<IAlternative>();

        public Alternative(string name, Alternative parent = null)
        {
            Name = name;
            Parent = parent;
            Comment = string.Empty;
            if (parent != null)
            {
                parent._children.Add(this);
            }
        }

        public string Name { get; private set; }
        public bool IsActive { get; set; }
        public string Comment { get; set; }
        public IAlternative Parent { get; private set; }
        public IEnumerable<IAlternative> Children { get { return _children; } }

        public IAlternative FindInChildren(string name)
        {
            foreach (IAlternative child in _children)
            {
                IAlternative found = child.Name == name ? child : child.FindInChildren(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The differences between two scenarios or two alternatives.
    /// </summary>
    public class ScenarioDifferenceData : IScenarioDifferenceData
    {
        public ScenarioDifferenceData()
        {
            ChangedFields = new List<IScenarioDifferenceItem>();
            RowsOnlyInScenario1 = new List<IScenarioDifferenceRow>();
            RowsOnlyInScenario2 = new List<IScenarioDifferenceRow>();
        }

        public List<IScenarioDifferenceItem> ChangedFields { get; private set; }
        public List<IScenarioDifferenceRow> RowsOnlyInScenario1 { get; private set; }
        public List<IScenarioDifferenceRow> RowsOnlyInScenario2 { get; private set; }
    }

    /// <summary>
    /// A field whose value differs between the two.
    /// </summary>
    public class ScenarioDifferenceItem : IScenarioDifferenceItem
    {
        public string TableName { get; set; }
        public string FieldName { get; set; }
        public string MUID { get; set; }
        public object ValueInScenario1 { get; set; }
        public object ValueInScenario2 { get; set; }
    }

    /// <summary>
    /// A row that only one of the two holds.
    /// </summary>
    public class ScenarioDifferenceRow : IScenarioDifferenceRow
    {
        public string TableName { get; set; }
        public string MUID { get; set; }
        public RowValues Data { get; set; }
    }

    /// <summary>
    /// The values of a row that only one scenario holds: its geometry, and its other values as
    /// properties named as the table's fields (a class derived from this one for each table).
    /// </summary>
    public class RowValues
    {
        public byte[] GeometryWKB { get; set; }
    }
}
