// Stand-in for GongSolutions.Wpf.DragDrop's IDropTarget, IDropInfo and DefaultDropHandler (the library is not served here).
using System.Collections;
using System.Linq;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public interface IDropInfo
    {
        /// <summary>The dragged item, or a list of the dragged items.</summary>
        object Data { get; }

        /// <summary>The index in <see cref="TargetCollection"/> before which the items go.</summary>
        int InsertIndex { get; }

        IEnumerable TargetCollection { get; }

        /// <summary>Set by DragOver; None refuses the drop.</summary>
        DragDropEffects Effects { get; set; }
    }

    /// <summary>Moves the dragged items within the list they belong to.</summary>
    public class DefaultDropHandler : IDropTarget
    {
        public virtual void DragOver(IDropInfo dropInfo)
        {
            var list = dropInfo.TargetCollection as IList;
            dropInfo.Effects = list != null && !list.IsReadOnly && DraggedItems(dropInfo).All(list.Contains)
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            var list = (IList)dropInfo.TargetCollection;
            var items = DraggedItems(dropInfo);
            var index = dropInfo.InsertIndex;
            foreach (var item in items)
            {
                if (list.IndexOf(item) < index) index--;
                list.Remove(item);
            }

            foreach (var item in items) list.Insert(index++, item);
        }

        private static object[] DraggedItems(IDropInfo dropInfo)
        {
            return dropInfo.Data is IEnumerable items && !(dropInfo.Data is string)
                ? items.Cast<object>().ToArray()
                : new[] { dropInfo.Data };
        }
    }
}
