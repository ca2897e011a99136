/*
 * Draws download and upload speeds as two overlaid rows of semi-transparent bars, one bar per
 * stored value. Each series is a rolling window of at most capacity values, oldest first. Adding
 * past the limit drops the oldest value, and the series peak is kept in dmax or umax. OnRender
 * scales the bars to a shared maximum that grows and shrinks with those peaks. A threading timer,
 * stopped by Dispose, posts InvalidateVisual to the main dispatcher, so the control keeps
 * redrawing even when no values arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Threading;

namespace BrireNex.Controls
{
    /// <summary>
    /// Interaction logic for SpeedGrapf.xaml
    /// </summary>
    public partial class SpeedGrapf : UserControl, IDisposable
    {
        List<double> downloadNodes = new List<double>();
        List<double> uploadNodes = new List<double>();
        int capacity = 20;
        Brush downloadGraphBrush = new SolidColorBrush(Colors.Green) { Opacity = 0.5 };
        Brush uploadGraphBrush = new SolidColorBrush(Colors.Red) { Opacity = 0.5 };

        Brush backgroundBrush = new SolidColorBrush(Colors.White);
        Brush borderBrush = new SolidColorBrush(Colors.Black);

        double pensize = 1;
        double pensize2x = 2;
        Pen border;
        System.Windows.Media.Pen barborder = new System.Windows.Media.Pen(Brushes.Black, 0.1);

        Timer tmr;
        double dmax, umax;
        /// <summary>
        /// Vertical scale in KB/s shared by both series. It starts at 1 and is adjusted on every
        /// render.
        /// </summary>
        double max = 1;

        public SpeedGrapf()
        {
            InitializeComponent();

            this.DataContext = this;

            border = new Pen(this.PlotterBorderBrush, pensize);
            tmr = new Timer(new TimerCallback(OnTimer));
            // First redraw comes after one second, then every 1.5 seconds. The callback runs on a
            // pool thread, which is why it hops to the dispatcher.
            tmr.Change(1000, 1500);
        }

        void OnTimer(object o)
        {
            CommonStorage.MainDispatcher.BeginInvoke(new Action(() => this.InvalidateVisual()));
        }

        #region Public properties


        /// <summary>
        /// Кол-во столбиков в диаграмме
        /// </summary>
        public int Capacity
        {
            get
            {
                return this.capacity;
            }
            set
            {
                // Zero is accepted. Existing values are trimmed by the next add; until then
                // OnRender only draws indexes below the new capacity.
                if (value < 0)
                    throw new ArgumentException("Value must be greater then zero", "Capacity");

                this.capacity = value;
                this.InvalidateVisual();
            }
        }

        #endregion

        #region Public Methods


        /// <summary>
        /// Добавляем новую точку в список
        /// </summary>
        /// <param name="val">New value(>0) in KB/s</param>
        public void AddDownloadNode(double val)
        {
            if (val < 0) return;

            // Example: with capacity 20 and 20 stored values, the oldest is removed before the new
            // one is added, so the count stays at 20. After the capacity was lowered, every value
            // past it goes at once.
            while (downloadNodes.Count > 0 && downloadNodes.Count >= this.capacity)
                downloadNodes.RemoveAt(0);

            downloadNodes.Add(val);

            // Recomputed over the whole window, so a peak that has just dropped out no longer
            // counts.
            dmax = downloadNodes.Max();
            this.InvalidateVisual();
        }

        public void AddUploadNode(double val)
        {
            if (val < 0) return;

            while (uploadNodes.Count > 0 && uploadNodes.Count >= this.capacity)
                uploadNodes.RemoveAt(0);

            uploadNodes.Add(val);
            umax = uploadNodes.Max();
            this.InvalidateVisual();
        }

        /// <summary>
        /// Задаем столбики диаграммы
        /// </summary>
        /// <param name="peeks">Коллекция значений(KB/s)</param>
        public void InsertDownloadNodesCollection(IEnumerable<double> peeks)
        {
            downloadNodes.Clear();
            int start = 0;
            // Keeps only the last capacity values. Example: 25 peaks with capacity 20 give start
            // 5, copying elements 5 to 24; exactly 20 peaks give start 0.
            if (peeks.Count() > this.capacity - 1) start = peeks.Count() - this.capacity;

            for (int i = start; i < peeks.Count(); i++)
                downloadNodes.Add(peeks.ElementAt(i));

            // An empty sequence gives a peak of 0. There is no InvalidateVisual here; the timer
            // brings the next redraw.
            dmax = downloadNodes.DefaultIfEmpty().Max();
        }

        public void InsertUploadNodesCollection(IEnumerable<double> peeks)
        {
            uploadNodes.Clear();
            int start = 0;
            if (peeks.Count() > this.capacity - 1) start = peeks.Count() - this.capacity;

            for (int i = start; i < peeks.Count(); i++)
                uploadNodes.Add(peeks.ElementAt(i));

            umax = uploadNodes.DefaultIfEmpty().Max();
        }

        /// <summary>
        /// Очищаем список значений
        /// </summary>
        public void Reset()
        {
            downloadNodes.Clear();
            uploadNodes.Clear();

            this.InvalidateVisual();
        }


        #endregion

        #region Public properties

        public Brush DownloadGraphBrush
        {
            get
            {
                return downloadGraphBrush;
            }
            set
            {
                downloadGraphBrush = value;
            }
        }
        public Brush UploadGraphBrush
        {
            get
            {
                return uploadGraphBrush;
            }
            set
            {
                uploadGraphBrush = value;
            }
        }
        public Brush BackgroundBrush
        {
            get
            {
                return backgroundBrush;
            }
            set
            {
                backgroundBrush = value;
            }
        }
        public Brush PlotterBorderBrush
        {
            get
            {
                return borderBrush;
            }
            set
            {
                borderBrush = value;
                // A Pen keeps the brush it was made with, so the border pen is rebuilt to pick up
                // the new brush.
                border = new Pen(this.PlotterBorderBrush, pensize);
            }
        }

        #endregion

        #region Overriden Methods

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(this.BackgroundBrush, border, new Rect(0, 0, this.ActualWidth, this.ActualHeight));
            // Twice the pen width is taken off so the bars stay inside the border.
            double dx = this.ActualWidth - pensize2x;
            double dy = this.ActualHeight - pensize2x;
            double barw = dx / this.capacity;

            try
            {
                double m = dmax > umax ? dmax : umax;
                // The scale has hysteresis. A peak above max sets max to 120% of that peak, and
                // max halves only once the peak falls below half of it. Example: max 1 and peak 50
                // give max 60. A peak of 20 then halves max to 30, and the next render keeps 30
                // because 20 is not below 15.
                if(m > this.max)
                {
                    max = m * 1.2;
                }
                else if(m < max && m < (max / 2))
                {
                    max = max / 2.0;
                }
            }
            catch
            {
                return;
            }
            
            double pos_y = 0;
            double pos_x = dx;
            double node_h = 0;

            // Walking from the right, pos_x drops by one bar width per index, including skipped
            // indexes. So value i lands at x = i * barw, with the oldest at the left. Example:
            // width 202 gives dx 200 and barw 10 at capacity 20, so value 3 starts at x 30.
            for (int i = capacity - 1; i >= 0 ; i--)
            {
                pos_x -= barw;
                pos_y = 0;
                try
                {
                    if (i > downloadNodes.Count - 1)
                        continue;
                    // Bars are bottom-aligned. The height is the value's share of max times dy,
                    // and the top sits at dy minus that height.
                    node_h = downloadNodes[i] / max * dy;
                    pos_y = dy - node_h;
                    
                    drawingContext.DrawRectangle(DownloadGraphBrush, null, new Rect(pos_x, pos_y, barw, node_h));

                }catch
                {
                }
            }

            double u_pos_y = 0;
            double u_pos_x = dx;
            double u_node_h = 0;

            // Upload bars are drawn second, over the download bars. The 0.5 opacity of the default
            // brushes lets overlapping bars show both colours.
            for (int i = capacity - 1; i >= 0; i--)
            {
                u_pos_x -= barw;
                u_pos_y = 0;
                try
                {
                    if (i > uploadNodes.Count - 1)
                        continue;
                    u_node_h = uploadNodes[i] / max * dy;
                    u_pos_y = dy - u_node_h;

                    drawingContext.DrawRectangle(UploadGraphBrush, null, new Rect(u_pos_x, u_pos_y, barw, u_node_h));

                }
                catch
                {
                }
            }
        }
        #endregion

        public void Dispose()
        {
            tmr.Dispose();
        }
    }
}
