// Stand-ins for the host application's project file loader and the project's node data: the
// project file, its database, description and simulation modules.
using System.Collections.Generic;
using LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Services;
using LANNOLOR.Amelia.ProjectNodeData.Interface;
using LANNOLOR.Amelia.ProjectNodeData.Interface.Services;

namespace LANNOLOR.Amelia.ProjectNodeData.Interface
{
    public enum DBTypes
    {
        AmeliaAccessDBtype,
        AmeliaSQLDBtype
    }
}

namespace LANNOLOR.Amelia.ProjectNodeData.Interface.Services
{
    /// <summary>
    /// The root node of a project file.
    /// </summary>
    public class ProjectRootNodeData
    {
        public ProjectRootNodeData()
        {
            ModuleData = new ModuleData();
        }

        public ModuleData ModuleData { get; private set; }
    }

    /// <summary>
    /// The database of a project.
    /// </summary>
    public class ModuleData
    {
        public DBTypes DBType { get; set; }
        public string DBFilePath { get; set; }
        public string ServerName { get; set; }
        public string DBName { get; set; }
    }
}

namespace LANNOLOR.Amelia.ProjectNodeData.SetupCommon
{
    public class ProjectDescriptionData
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }
}

namespace LANNOLOR.Amelia.ProjectNodeData.HD
{
    public class ProjectSimulationModule
    {
        public bool EnableCollectionSystem { get; set; }
        public bool EnableWaterQuality { get; set; }
        public bool EnableProcessDesc { get; set; }
        public bool EnableLongTimeStat { get; set; }
        public bool EnableRealTimeControl { get; set; }
        public bool EnableSedTransport { get; set; }
        public bool Enable2DOverland { get; set; }
        public bool EnableRainFall { get; set; }
        public bool EnableSurfaceRunoff { get; set; }
    }
}

namespace LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Service
{
    public static class ServicesFactory
    {
        public static IProjectFileOperations CreateProjectFileOper()
        {
            return new ProjectFileOperations();
        }
    }
}

namespace LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Services
{
    public enum ProjectFileReaderEnum
    {
        HD
    }

    public interface IProjectFileOperations
    {
        string ProjectFilePath { get; }
        ProjectRootNodeData ProjectRootNodeData { get; }
        IDictionary<ProjectFileReaderEnum, ProjectModuleReader> ProjectModulesReaders { get; }
        void AddModuleLoader(ProjectFileReaderEnum reader);
        void Read(string projectFilePath);
    }

    /// <summary>
    /// The project file and its database, and a reader for each module loader added. The project
    /// file format is not rebuilt: reading records the path, and the readers' nodes hold what the
    /// host puts in them.
    /// </summary>
    public class ProjectFileOperations : IProjectFileOperations
    {
        public ProjectFileOperations()
        {
            ProjectRootNodeData = new ProjectRootNodeData();
            ProjectModulesReaders = new Dictionary<ProjectFileReaderEnum, ProjectModuleReader>();
        }

        public string ProjectFilePath { get; set; }
        public ProjectRootNodeData ProjectRootNodeData { get; private set; }
        public IDictionary<ProjectFileReaderEnum, ProjectModuleReader> ProjectModulesReaders { get; private set; }

        public void AddModuleLoader(ProjectFileReaderEnum reader)
        {
            ProjectModulesReaders[reader] = new ProjectModuleReader();
        }

        public void Read(string projectFilePath)
        {
            ProjectFilePath = projectFilePath;
        }
    }

    /// <summary>
    /// The reader of one module of the project file.
    /// </summary>
    public class ProjectModuleReader
    {
        public ProjectModuleReader()
        {
            ActiveRootNode = new ProjectNode();
            ActiveRootNode.Nodes["Description"] = new ProjectNode();
            ActiveRootNode.Nodes["Modules"] = new ProjectNode();
        }

        public ProjectNode ActiveRootNode { get; private set; }
    }

    /// <summary>
    /// A node of the project file: its data and its child nodes by name.
    /// </summary>
    public class ProjectNode
    {
        public ProjectNode()
        {
            Nodes = new Dictionary<string, ProjectNode>();
        }

        public object ProjectData { get; set; }
        public Dictionary<string, ProjectNode> Nodes { get; private set; }
    }
}
