using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VGP_UI
{
    /// <summary>
    /// The image of a dragged element, drawn over the adorned element where the mouse is.
    /// </summary>
    public class DragDropAdorner : Adorner
    {
        private readonly Rectangle _ghost;
        private Point _position;

        public DragDropAdorner(UIElement adornedElement, UIElement draggedElement, bool transparent)
            : base(adornedElement)
        {
            _ghost = new Rectangle();
            _ghost.Width = draggedElement.RenderSize.Width;
            _ghost.Height = draggedElement.RenderSize.Height;
            _ghost.Fill = new VisualBrush(draggedElement);
            _ghost.Opacity = transparent ? 0.5 : 1.0;
            // The image must not take the drop from the element under it.
            IsHitTestVisible = false;
            AddVisualChild(_ghost);
        }

        /// <summary>
        /// Moves the image to a point relative to the adorned element.
        /// </summary>
        public void UpdatePosition(Point position)
        {
            _position = position;
            AdornerLayer layer = Parent as AdornerLayer;
            if (layer != null)
            {
                layer.Update(AdornedElement);
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _ghost.Measure(constraint);
            return _ghost.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _ghost.Arrange(new Rect(_ghost.DesiredSize));
            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            return _ghost;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            result.Children.Add(new TranslateTransform(_position.X, _position.Y));
            return result;
        }
    }
}
