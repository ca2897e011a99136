/*
 * Small stand-in replacement for the outside library SharpFellows.Toolkit.Behaviours, with only the
 * members the program calls: a drop target holds the delegates that give the effects of a dragged
 * object and take the dropped object. DropTarget<T> accepts only data of type T.
 */
using System;
using System.Windows;

namespace SharpFellows.Toolkit.Behaviours
{
    public interface IDropTarget
    {
        DragDropEffects GetDropEffects(IDataObject data);

        void Drop(IDataObject data);
    }

    /// <summary>
    /// Base of DropTarget&lt;T&gt;; it asks the delegates about the object that the subclass finds
    /// in the dragged data.
    /// </summary>
    public abstract class DropTarget : IDropTarget
    {
        private readonly Func<object, DragDropEffects> getEffects;

        private readonly Action<object> drop;

        protected DropTarget(Func<object, DragDropEffects> getEffects, Action<object> drop)
        {
            this.getEffects = getEffects;
            this.drop = drop;
        }

        /// <summary>
        /// The object this target accepts from the dragged data, or null.
        /// </summary>
        protected abstract object GetDroppedObject(IDataObject data);

        public DragDropEffects GetDropEffects(IDataObject data)
        {
            object o = GetDroppedObject(data);
            return o == null ? DragDropEffects.None : getEffects(o);
        }

        public void Drop(IDataObject data)
        {
            object o = GetDroppedObject(data);
            if (o != null)
                drop(o);
        }
    }

    public class DropTarget<T> : DropTarget
    {
        public DropTarget(Func<object, DragDropEffects> getEffects, Action<object> drop)
            : base(getEffects, drop)
        {
        }

        protected override object GetDroppedObject(IDataObject data)
        {
            return data.GetDataPresent(typeof(T)) ? data.GetData(typeof(T)) : null;
        }
    }
}
