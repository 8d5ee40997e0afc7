using System.Collections.Generic;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// One row of the controls page: its display label, the actions it edits as a group,
    /// how many slots a player may bind and whether the row is fixed.
    /// </summary>
    public readonly struct BindingRowInfo
    {
        public readonly string Label;
        public readonly ControlGroup Group;
        public readonly int SlotCount;
        public readonly bool IsFixed;

        /// <summary>
        /// default(BindingRowInfo) has a null Label, SlotCount 0 and is not fixed.
        /// </summary>
        public BindingRowInfo(string label, ControlGroup group, int slotCount, bool isFixed)
        {
            Label = label;
            Group = group;
            SlotCount = slotCount;
            IsFixed = isFixed;
        }
    }

    /// <summary>
    /// Result of committing the pending capture: either still binding (<see cref="RebindResult.IsCompleted"/>
    /// false) or the bind is complete and possibly there are conflicts overwritten.
    /// <see cref="RebindResult.UnboundLabels"/> names the overwritten actions.
    /// </summary>
    public readonly struct RebindResult
    {
        public readonly bool IsCompleted;
        public readonly IReadOnlyList<string> UnboundLabels;

        /// <summary>
        /// default(RebindResult) is not completed and has a null UnboundLabels.
        /// </summary>
        public RebindResult(bool isCompleted, IReadOnlyList<string> unboundLabels)
        {
            IsCompleted = isCompleted;
            UnboundLabels = unboundLabels;
        }
    }
}
