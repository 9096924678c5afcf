// Stand-in for the host application's navigator: the data of the project's setup nodes.
using System.Collections.Generic;

namespace LANNOLOR.Amelia.Navigator.Interface.Services
{
    public interface ISetupDataAccessor
    {
        object GetBackNodeData(string node);
    }

    /// <summary>
    /// The data of each setup node by its name ("Description", "Modules").
    /// </summary>
    public class SetupDataAccessor : ISetupDataAccessor
    {
        public SetupDataAccessor()
        {
            Nodes = new Dictionary<string, object>();
        }

        public Dictionary<string, object> Nodes { get; private set; }

        public object GetBackNodeData(string node)
        {
            object data;
            return Nodes.TryGetValue(node, out data) ? data : null;
        }
    }
}
