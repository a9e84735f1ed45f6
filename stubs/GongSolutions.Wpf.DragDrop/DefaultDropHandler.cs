// Stand-in for GongSolutions.Wpf.DragDrop's DefaultDropHandler (the library is not served here).
using System;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public interface IDropInfo
    {
        object Data { get; }
    }

    public class DefaultDropHandler : IDropTarget
    {
        public virtual void DragOver(IDropInfo dropInfo) => throw new NotImplementedException();
        public virtual void Drop(IDropInfo dropInfo) => throw new NotImplementedException();
    }
}
