/*
 * Small stand-in replacement for the outside library SharpFellows.Toolkit.Behaviours, with only the
 * members the program calls: the attached properties DragSource and DropTarget. A mouse drag from
 * an element with a DragSource starts DragDrop.DoDragDrop with the source's data for the element's
 * data context; a drop on an element with a DropTarget gives the dropped data to the target.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace SharpFellows.Toolkit.Behaviours
{
    public static class DragDropManager
    {
        public static readonly DependencyProperty DragSourceProperty = DependencyProperty.RegisterAttached(
            "DragSource", typeof(IDragSource), typeof(DragDropManager), new PropertyMetadata(null, OnDragSourceChanged));

        public static readonly DependencyProperty DropTargetProperty = DependencyProperty.RegisterAttached(
            "DropTarget", typeof(IDropTarget), typeof(DragDropManager), new PropertyMetadata(null, OnDropTargetChanged));

        /// <summary>
        /// The element the left button went down on and where, so a drag starts only from a press
        /// on that element.
        /// </summary>
        private static UIElement pressedElement;

        private static Point pressPoint;

        public static IDragSource GetDragSource(DependencyObject d)
        {
            return (IDragSource)d.GetValue(DragSourceProperty);
        }

        public static void SetDragSource(DependencyObject d, IDragSource value)
        {
            d.SetValue(DragSourceProperty, value);
        }

        public static IDropTarget GetDropTarget(DependencyObject d)
        {
            return (IDropTarget)d.GetValue(DropTargetProperty);
        }

        public static void SetDropTarget(DependencyObject d, IDropTarget value)
        {
            d.SetValue(DropTargetProperty, value);
        }

        private static void OnDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element == null) return;

            element.PreviewMouseLeftButtonDown -= Source_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove -= Source_PreviewMouseMove;

            if (e.NewValue != null)
            {
                element.PreviewMouseLeftButtonDown += Source_PreviewMouseLeftButtonDown;
                element.PreviewMouseMove += Source_PreviewMouseMove;
            }
        }

        private static void OnDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = d as UIElement;
            if (element == null) return;

            element.DragEnter -= Target_DragOver;
            element.DragOver -= Target_DragOver;
            element.Drop -= Target_Drop;
            element.AllowDrop = e.NewValue != null;

            if (e.NewValue != null)
            {
                element.DragEnter += Target_DragOver;
                element.DragOver += Target_DragOver;
                element.Drop += Target_Drop;
            }
        }

        private static void Source_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            pressedElement = (UIElement)sender;
            pressPoint = e.GetPosition(pressedElement);
        }

        private static void Source_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            UIElement element = (UIElement)sender;
            if (e.LeftButton != MouseButtonState.Pressed || pressedElement != element) return;

            Vector moved = e.GetPosition(element) - pressPoint;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            pressedElement = null;

            IDragSource source = GetDragSource(element);
            object item = element is FrameworkElement ? ((FrameworkElement)element).DataContext : null;
            object data = source == null ? null : source.GetData(item);
            if (data == null) return;

            DragDrop.DoDragDrop(element, data, source.GetDragEffects(item));
        }

        private static void Target_DragOver(object sender, DragEventArgs e)
        {
            // A target that refuses the data leaves the event to an enclosing target.
            IDropTarget target = GetDropTarget((DependencyObject)sender);
            e.Effects = target == null ? DragDropEffects.None : target.GetDropEffects(e.Data) & e.AllowedEffects;
            e.Handled = e.Effects != DragDropEffects.None;
        }

        private static void Target_Drop(object sender, DragEventArgs e)
        {
            IDropTarget target = GetDropTarget((DependencyObject)sender);
            if (target == null) return;

            e.Effects = target.GetDropEffects(e.Data) & e.AllowedEffects;
            if (e.Effects == DragDropEffects.None) return;

            target.Drop(e.Data);
            e.Handled = true;
        }
    }
}
