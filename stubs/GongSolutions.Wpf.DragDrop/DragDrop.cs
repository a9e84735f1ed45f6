// Stand-in for GongSolutions.Wpf.DragDrop's attached DragDrop behaviour (the library is not served here).
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>Drags an ItemsControl's items and drops them on an ItemsControl through its DropHandler.</summary>
    public static class DragDrop
    {
        private const string DataFormat = "GongSolutions.Wpf.DragDrop";
        private static readonly IDropTarget DefaultHandler = new DefaultDropHandler();
        private static Point _dragStart;
        private static object _pressedItem;

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);
        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ItemsControl)d;
            control.PreviewMouseLeftButtonDown -= OnMouseDown;
            control.PreviewMouseMove -= OnMouseMove;
            if ((bool)e.NewValue)
            {
                control.PreviewMouseLeftButtonDown += OnMouseDown;
                control.PreviewMouseMove += OnMouseMove;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ItemsControl)d;
            control.AllowDrop = (bool)e.NewValue;
            control.DragOver -= OnDragOverOrDrop;
            control.Drop -= OnDragOverOrDrop;
            if ((bool)e.NewValue)
            {
                control.DragOver += OnDragOverOrDrop;
                control.Drop += OnDragOverOrDrop;
            }
        }

        private static void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var control = (ItemsControl)sender;
            var container = control.ContainerFromElement((DependencyObject)e.OriginalSource);
            _pressedItem = container == null ? null : control.ItemContainerGenerator.ItemFromContainer(container);
            _dragStart = e.GetPosition(control);
        }

        /// <summary>Starts the drag once the mouse has moved far enough from an item pressed on.</summary>
        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            var control = (ItemsControl)sender;
            var moved = e.GetPosition(control) - _dragStart;
            if (_pressedItem == null || e.LeftButton != MouseButtonState.Pressed ||
                Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // A pressed item that is selected takes the whole selection along, in list order.
            var selected = (control as ListBox)?.SelectedItems.Cast<object>().ToList();
            var data = selected != null && selected.Contains(_pressedItem)
                ? selected.OrderBy(control.Items.IndexOf).ToList()
                : _pressedItem;
            _pressedItem = null;
            System.Windows.DragDrop.DoDragDrop(control, new DataObject(DataFormat, data), DragDropEffects.Move);
        }

        private static void OnDragOverOrDrop(object sender, DragEventArgs e)
        {
            // Only data dragged by this stub's own OnMouseMove passes this check. Files or text
            // dragged in from elsewhere are left unhandled and never reach the drop handler. The
            // library differs here: it hands any drag over a drop target to that target's
            // IDropTarget.
            if (!e.Data.GetDataPresent(DataFormat)) return;

            var control = (ItemsControl)sender;
            var info = new DropInfo(e.Data.GetData(DataFormat), InsertIndex(control, e),
                control.ItemsSource ?? control.Items);
            var handler = GetDropHandler(control) ?? DefaultHandler;
            handler.DragOver(info);
            if (e.RoutedEvent == UIElement.DropEvent && info.Effects != DragDropEffects.None) handler.Drop(info);

            e.Effects = info.Effects;
            e.Handled = true;
        }

        /// <summary>
        /// The index of the item under the mouse, or the one after it past the item's middle: across
        /// for items laid out in rows, down for a column; the end when over no item.
        /// </summary>
        private static int InsertIndex(ItemsControl control, DragEventArgs e)
        {
            if (!(control.ContainerFromElement((DependencyObject)e.OriginalSource) is FrameworkElement item))
            {
                return control.Items.Count;
            }

            var index = control.ItemContainerGenerator.IndexFromContainer(item);
            var point = e.GetPosition(item);
            var after = item.ActualWidth < control.ActualWidth / 2
                ? point.X > item.ActualWidth / 2
                : point.Y > item.ActualHeight / 2;
            return after ? index + 1 : index;
        }

        private class DropInfo : IDropInfo
        {
            public DropInfo(object data, int insertIndex, IEnumerable targetCollection)
            {
                Data = data;
                InsertIndex = insertIndex;
                TargetCollection = targetCollection;
            }

            public object Data { get; }
            public int InsertIndex { get; }
            public IEnumerable TargetCollection { get; }
            public DragDropEffects Effects { get; set; }
        }
    }
}
