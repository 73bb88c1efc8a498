/*
 * Reorders an observable collection in place to match a desired list by reference, raising remove,
 * move and insert events instead of a reset.
 */
using System.Collections.ObjectModel;

namespace calveLor.Services;

internal static class DeviceCollectionReconciler
{
    public static void Apply<T>(ObservableCollection<T> target, IReadOnlyList<T> desired) where T : class
    {
        var desiredSet = new HashSet<T>(desired, ReferenceEqualityComparer.Instance);
        // Removal runs backward so the indices still to be visited don't shift.
        for (var index = target.Count - 1; index >= 0; index--)
        {
            if (!desiredSet.Contains(target[index]))
                target.RemoveAt(index);
        }
        for (var index = 0; index < desired.Count; index++)
        {
            if (index < target.Count && ReferenceEquals(target[index], desired[index]))
                continue;
            // After removal every target item is wanted, so an item found at a later index is
            // moved up. For example, with target [B,A] and desired [A,B], step 0 moves A from
            // index 1 to index 0.
            var existing = target.IndexOf(desired[index]);
            if (existing >= 0) target.Move(existing, index); else target.Insert(index, desired[index]);
        }
    }
}
