// Stand-in for the XDPaint package (XDPaint.States.StatesController): undo/redo of layer states on the CPU.
using System;
using System.Collections.Generic;

namespace XDPaint.States
{
    /// <summary>
    /// Undo/redo history of one PaintManager. Each change (a saved layer state, a layer added, removed,
    /// reordered, shown/hidden, its opacity or blend mode) is a record; records made while grouping is
    /// enabled form one group, otherwise each record is a group of its own. Undo/Redo step one group.
    /// </summary>
    public class StatesController
    {
        private struct Entry
        {
            public Action Undo;
            public Action Redo;
        }

        private readonly List<List<Entry>> undoGroups = new List<List<Entry>>();
        private readonly List<List<Entry>> redoGroups = new List<List<Entry>>();
        private readonly Action afterStep;
        private List<Entry> openGroup;
        private int groupingDepth;
        private bool replaying;

        /// <summary>Raised each time a group of records joins the undo history.</summary>
        public event Action OnStateGroupAdded;

        internal StatesController(Action afterStep)
        {
            this.afterStep = afterStep;
        }

        /// <summary>False while history records are ignored (set up, or while undoing/redoing).</summary>
        internal bool Recording { get; set; } = true;

        /// <summary>Adds a change with the steps that take it back and forth.</summary>
        internal void Record(Action undo, Action redo)
        {
            if (!Recording || replaying)
            {
                return;
            }
            redoGroups.Clear();
            Entry r = new Entry { Undo = undo, Redo = redo };
            if (groupingDepth > 0)
            {
                if (openGroup == null) openGroup = new List<Entry>();
                openGroup.Add(r);
                return;
            }
            AddGroup(new List<Entry> { r });
        }

        /// <summary>
        /// Starts collecting the following records into one group; calls nest, and the group closes with
        /// the matching <see cref="DisableGrouping"/>. The flag is accepted for the callers' signature.
        /// </summary>
        public void EnableGrouping(bool flag)
        {
            groupingDepth++;
        }

        /// <summary>Closes one level of grouping; the outermost close adds the collected group.</summary>
        public void DisableGrouping(bool flag)
        {
            if (groupingDepth == 0) return;
            groupingDepth--;
            if (groupingDepth == 0) CloseGroup();
        }

        /// <summary>True when there is a group to undo.</summary>
        public bool CanUndo()
        {
            return undoGroups.Count > 0 || (openGroup != null && openGroup.Count > 0);
        }

        /// <summary>True when there is an undone group to redo.</summary>
        public bool CanRedo()
        {
            return redoGroups.Count > 0;
        }

        /// <summary>Number of groups that can be undone.</summary>
        public int GetUndoActionsCount()
        {
            return undoGroups.Count;
        }

        /// <summary>Takes back the newest group (an open group is closed first).</summary>
        public void Undo()
        {
            CloseGroup();
            if (undoGroups.Count == 0) return;
            List<Entry> g = undoGroups[undoGroups.Count - 1];
            undoGroups.RemoveAt(undoGroups.Count - 1);
            Replay(g, true);
            redoGroups.Add(g);
            afterStep?.Invoke();
        }

        /// <summary>Re-applies the most recently undone group.</summary>
        public void Redo()
        {
            if (redoGroups.Count == 0) return;
            List<Entry> g = redoGroups[redoGroups.Count - 1];
            redoGroups.RemoveAt(redoGroups.Count - 1);
            Replay(g, false);
            undoGroups.Add(g);
            afterStep?.Invoke();
        }

        private void Replay(List<Entry> g, bool back)
        {
            replaying = true;
            try
            {
                if (back)
                {
                    for (int i = g.Count - 1; i >= 0; i--) g[i].Undo();
                }
                else
                {
                    for (int i = 0; i < g.Count; i++) g[i].Redo();
                }
            }
            finally
            {
                replaying = false;
            }
        }

        private void CloseGroup()
        {
            if (openGroup == null) return;
            List<Entry> g = openGroup;
            openGroup = null;
            if (g.Count > 0) AddGroup(g);
        }

        private void AddGroup(List<Entry> g)
        {
            undoGroups.Add(g);
            OnStateGroupAdded?.Invoke();
        }
    }
}
