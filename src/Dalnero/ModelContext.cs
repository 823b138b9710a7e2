/*
 * These are plain data classes for a Revit model snapshot. ModelContext nests one ProjectInfo, one
 * ViewInfo and a list of ElementInfo. Nothing here fills them or checks that their properties
 * agree.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;

namespace Dalnero
{
    /// <summary>
    /// Captures the in-memory model state:
    /// what's currently selected in Revit, what view is active, level list, phases, warning count.
    /// </summary>
    public class ModelContext
    {
        public string GeneratedAt { get; set; }
        public ProjectInfo Project { get; set; }
        public ViewInfo ActiveView { get; set; }
        public List<ElementInfo> Selection { get; set; }
        /// <summary>
        /// This count is stored apart from Selection, and nothing here keeps the two in step.
        /// </summary>
        public int SelectionCount { get; set; }
        public Dictionary<string, int> ElementCounts { get; set; }
        public int WarningCount { get; set; }
    }

    public class ProjectInfo
    {
        public string Title { get; set; } = "";
        public string Path { get; set; } = "";
        /// <summary>
        /// Collection properties have no initializer, so they stay null until assigned, unlike the
        /// string properties, which start empty.
        /// </summary>
        public List<string> Levels { get; set; }
        public List<string> Phases { get; set; }
    }

    public class ViewInfo
    {
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public int Scale { get; set; }
    }

    public class ElementInfo
    {
        public long Id { get; set; }
        public string Category { get; set; } = "";
        public string TypeName { get; set; } = "";
        public Dictionary<string, string> Parameters { get; set; }
    }
}
