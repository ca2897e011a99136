/*
 * Small stand-in replacement for the outside library SharpFellows.Toolkit.Behaviours, with only the
 * members the program calls: a drag source holds the delegates that give the effects and the data
 * of a drag started from an element whose data context is its item.
 */
using System;
using System.Windows;

namespace SharpFellows.Toolkit.Behaviours
{
    public interface IDragSource
    {
        DragDropEffects GetDragEffects(object item);

        object GetData(object item);
    }

    public class DragSource<T> : IDragSource
    {
        private readonly Func<T, DragDropEffects> getEffects;

        private readonly Func<T, object> getData;

        public DragSource(Func<T, DragDropEffects> getEffects, Func<T, object> getData)
        {
            this.getEffects = getEffects;
            this.getData = getData;
        }

        public DragDropEffects GetDragEffects(object item)
        {
            return getEffects(item is T ? (T)item : default(T));
        }

        public object GetData(object item)
        {
            return getData(item is T ? (T)item : default(T));
        }
    }
}
