/*
 * Draws a blinking one-pixel caret line whose length is Height. A System.Threading.Timer ticks
 * every 500 ms on a pool thread, and ToggleVisibility hands each tick to the visual's dispatcher,
 * which flips Visible and redraws. Setting Position, Left or Top floors the value, forces the
 * caret visible and restarts the blink delay, so the caret stays solid while it moves. Hide and
 * Show set Opacity and dispose of or create the timer.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;

using FormulaCommons;

namespace FormulaTextEditor.Visuals
{
    /// <summary>
    /// 光标绘制 
    /// </summary>
    public class VisualCaret : EditorInnerVisual
    {
        /// <summary>
        /// 绘制临界值
        /// </summary>
        private double CriticalValue { get; set; } = 60;

        public double Height
        {
            get;
            set;
        }

        /// <summary>
        /// 根据文字所在位置的背景进行修改光标颜色
        /// </summary>
        /// <param name="background"></param>
        public void SetForeColorbyBackground(Color background)
        {
            // Starts from the inverse of the background. For example, (10,10,10) gives
            // (245,245,245), which is kept.
            Color foreColor = new Color();
            foreColor.A = 255;
            foreColor.R = (byte)(byte.MaxValue - background.R);
            foreColor.G = (byte)(byte.MaxValue - background.G);
            foreColor.B = (byte)(byte.MaxValue - background.B);
            // Falls back to black when the inverse is too close to the background in red or green,
            // or low in blue. For example, a background of 128 gives 127, a difference of 1, so
            // black. A background of 200 gives 55, whose blue is below 100, so black as well.
            if (Math.Min(Math.Abs(foreColor.R - background.R), Math.Abs(foreColor.G - background.G)) < CriticalValue || foreColor.B < 100)
            {
                foreColor = Colors.Black;
            }

            ForeColor = foreColor;
        }

        /// <summary>
        /// 闪烁周期
        /// </summary>
        private TimeSpan blinkPeriod = new TimeSpan(0, 0, 0, 0, 500);

        private TimeSpan blinkDue = new TimeSpan(0, 0, 0, 0, 500);

        /// <summary>
        /// 定时器
        /// </summary>
        private Timer timer;

        private Action caretRunAction;

        /// <summary>
        /// 触发动作
        /// </summary>
        /// <param name="state"></param>
        public void ToggleVisibility(object state)
        {
            if (caretRunAction == null)
            {
                // The lambda is built once and reused on every tick.
                caretRunAction = () =>
                {
                    Visible = !Visible;
                    OnRender(ForeColor);
                };
            }

            // Invoke blocks the timer thread until the UI thread has toggled and redrawn, because
            // Visible is a dependency property bound to that dispatcher.
            Dispatcher.Invoke(caretRunAction);
        }

        /// <summary>
        /// 开始绘制
        /// </summary>
        public void Run()
        {
            if (timer != null)
            {
                // Resets the timer, so the next toggle comes a full 500 ms after the caret moved.
                timer.Change(blinkDue, blinkPeriod);
                return;
            }

            startTimer();
        }

        /// <summary>
        /// 暂停
        /// </summary>
        public void Suspend()
        {
            // Forces the caret visible and redraws it without stopping the timer.
            Visible = true;
            OnRender(ForeColor);
        }

        public Color ForeColor { get; set; } = Colors.Black;



        /// <summary>
        /// 是否显式光标颜色
        /// </summary>
        public static readonly DependencyProperty VisibleProperty =
            DependencyProperty.Register("Visible", typeof(bool), typeof(VisualCaret)
                , new FrameworkPropertyMetadata { AffectsRender = true, DefaultValue = false });

        private bool Visible
        {
            get { return (bool)GetValue(VisibleProperty); }
            set { SetValue(VisibleProperty, value); }
        }

        /// <summary>
        /// 隐藏
        /// </summary>
        public void Hide()
        {
            Opacity = 0;
            // Disposing of the timer stops further ticks, and IsShow then reports false through
            // Opacity.
            stopTimer();
        }

        /// <summary>
        /// 显示
        /// </summary>
        public void Show()
        {
            Opacity = 1;
            // startTimer creates a timer only when none exists.
            startTimer();
        }

        /// <summary>
        ///  返回是否显式光标
        /// </summary>
        public bool IsShow
        {
            get
            {
                if(Opacity == 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// 设置光标显示位置
        /// </summary>
        public Point Position
        {
            get { return position; }
            set
            {
                // Coordinates are floored so that the 0.5 added in OnRender puts the line on a
                // pixel center. For example, an x of 10.7 becomes 10 and is drawn at 10.5.
                position.X = Math.Floor(value.X);
                position.Y = Math.Floor(value.Y);

                // Each move shows the caret solid and restarts the blink delay.
                Suspend();
                Run();
            }
        }

        private Point position;

        /// <summary>
        ///  是横线还是竖线标识
        /// </summary>
        private bool isHorizontal;

        /// <summary>
        /// 获取横线的另一个结束点
        /// </summary>
        private Point OtherPoint
        {
            get
            {
                if (isHorizontal)
                {
                    // A horizontal caret runs Height units to the right of the position.
                    return new Point(Left + Height + 0.5, Top + 0.5);
                }

                return new Point(Left + 0.5, VerticalCaretBottom + 0.5);
            }
        }

        /// <summary>
        /// 返回光标的横坐标
        /// </summary>
        public double Left
        {
            get
            {
                return position.X;
            }
            set
            {
                position.X = Math.Floor(value);
                Suspend();
                Run();
            }
        }

        /// <summary>
        /// 返回光标的纵坐标
        /// </summary>
        public double Top
        {
            get
            {
                return position.Y;
            }
            set
            {
                position.Y = Math.Floor(value);
                Suspend();
                Run();
            }
        }

        /// <summary>
        /// 返回光标的纵坐标结束点
        /// </summary>
        public double VerticalCaretBottom
        {
            get { return position.Y + Height; }
        }

        public VisualCaret(double caretLength)
        {
            Height = caretLength;
        }

        /// <summary>
        /// 开启定时器
        /// </summary>
        private void startTimer()
        {
            if (timer == null)
            {
                // The first tick fires after one period, then one every period.
                timer = new Timer(new TimerCallback(ToggleVisibility), null, blinkPeriod, blinkPeriod);
            }
        }

        /// <summary>
        /// 关闭定时器
        /// </summary>
        private void stopTimer()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// 绘制
        /// </summary>
        /// <param name="foreColor"></param>
        protected void OnRender(Color foreColor)
        {
            // RenderOpen replaces what was drawn before, so the hidden phase draws a transparent
            // line in place of the visible one.
            using (DrawingContext context = RenderOpen())
            {
                Point lastp = new Point(position.X + 0.5, position.Y + 0.5);
                if (Visible)
                {
                    context.DrawLine(new Pen(new SolidColorBrush(foreColor), 1), lastp, OtherPoint);
                }
                else
                {
                    context.DrawLine(new Pen(new SolidColorBrush(Colors.Transparent), 1), lastp, OtherPoint);
                }
            }
        }
    }
}
