/*
 * Draws and drives a custom scroll bar for one axis of a ScrollableControl, keeping Position
 * mirrored from the owner's AutoScrollPosition. Minimum, Maximum and Page are set from outside and
 * feed Thumb, which both painting and hit-testing use, so the drawn thumb and the clickable thumb
 * match. Each position change goes through SetPosition: arrow or track clicks, the repeat timer, a
 * thumb drag and the wheel. SetPosition clamps the value, writes it to the owner, reads back what
 * the owner accepted, then raises PositionChanged and repaints. Left-button presses take mouse
 * capture, and a release or a loss of capture ends any drag and stops the repeat.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelreTo
{
    sealed class OwnedScrollBar : Control
    {
        internal readonly ScrollableControl Owner;
        internal readonly bool Vertical;
        internal int Minimum;
        internal int Maximum;
        internal int Page;
        internal int Position;
        /// <summary>
        /// Invoked after every SetPosition, even when the clamped value equals the old Position.
        /// </summary>
        internal Action PositionChanged;
        bool _drag;
        /// <summary>
        /// Distance from the thumb's leading edge to the press point, so the thumb keeps its grip
        /// point under the cursor instead of jumping its edge to it.
        /// </summary>
        int _dragOffset;
        /// <summary>
        /// Signed amount for the current press; the repeat timer reads it on each tick, so the
        /// latest press decides the direction and size.
        /// </summary>
        int _step;
        Timer _repeat;

        internal OwnedScrollBar(ScrollableControl owner,bool vertical)
        {
            Owner=owner;
            Vertical=vertical;
            TabStop=false;
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        }

        internal int Arrow
        {
            // Length of the arrow zone at each end: a third of the bar's length, capped at 16
            // pixels, so short bars still keep a track.
            get { return Math.Min(16,(Vertical?Height:Width)/3); }
        }

        internal Rectangle Thumb
        {
            get
            {
                int length=Vertical?Height:Width;
                int track=Math.Max(1,length-2*Arrow);
                int range=Math.Max(1,Maximum-Minimum+1);
                // The thumb length is the track's share Page/range, at least 20 pixels and at most
                // the whole track. Example: height 200 gives Arrow 16 and track 168; with Minimum
                // 0, Maximum 999 and Page 200 the range is 1000 and the thumb is round(33.6) = 34.
                int thumb=Math.Min(track,Math.Max(20,(int)Math.Round((double)(track*Page)/range)));
                int scrollRange=Math.Max(1,Maximum-Page+1-Minimum);
                // Scales Position over the scrollable span into the free track. Continuing the
                // example, scrollRange is 800, so Position 400 puts the thumb at 16 + round(0.5 *
                // 134) = 83.
                int start=Arrow+(int)Math.Round((double)Math.Max(0,Position-Minimum)/scrollRange*(track-thumb));
                if(!Vertical)return new Rectangle(start,3,thumb,Math.Max(1,Height-6));
                return new Rectangle(3,start,Math.Max(1,Width-6),thumb);
            }
        }

        internal void SetPosition(int value)
        {
            // Clamps to Minimum..Maximum-Page+1; when Page exceeds the range, the upper bound
            // collapses to Minimum.
            value=Math.Max(Minimum,Math.Min(value,Math.Max(Minimum,Maximum-Page+1)));
            Point current=Owner.AutoScrollPosition;
            // AutoScrollPosition reads back negative offsets but is set with positive ones, so the
            // other axis is negated to leave it where it was.
            Owner.AutoScrollPosition=Vertical?new Point(-current.X,value):new Point(value,-current.Y);
            Point applied=Owner.AutoScrollPosition;
            // Reads back instead of keeping value because the owner may clamp further, so Position
            // matches the real scroll offset.
            Position=Vertical?-applied.Y:-applied.X;
            if(PositionChanged!=null)PositionChanged();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(AppTheme.Panel);
            using(SolidBrush accent=new SolidBrush(AppTheme.Accent))
            {
                Rectangle thumb=Thumb;
                int thickness=Math.Min(4,Vertical?thumb.Width:thumb.Height);
                Rectangle bar=Vertical?new Rectangle((Width-thickness)/2,thumb.Top,thickness,thumb.Height):new Rectangle(thumb.Left,(Height-thickness)/2,thumb.Width,thickness);
                e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
                using(GraphicsPath path=RoundedGeometry.Path(bar,2))
                    e.Graphics.FillPath(accent,path);
                int centerX=Width/2;
                int centerY=Height/2;
                if(Vertical)
                {
                    e.Graphics.FillPolygon(accent,new[]{new Point(centerX,5),new Point(centerX-3,9),new Point(centerX+3,9)});
                    e.Graphics.FillPolygon(accent,new[]{new Point(centerX,Height-5),new Point(centerX-3,Height-9),new Point(centerX+3,Height-9)});
                }
                else
                {
                    e.Graphics.FillPolygon(accent,new[]{new Point(5,centerY),new Point(9,centerY-3),new Point(9,centerY+3)});
                    e.Graphics.FillPolygon(accent,new[]{new Point(Width-5,centerY),new Point(Width-9,centerY-3),new Point(Width-9,centerY+3)});
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if(e.Button!=MouseButtons.Left)return;
            Capture=true;
            int point=Vertical?e.Y:e.X;
            int length=Vertical?Height:Width;
            Rectangle thumb=Thumb;
            int thumbStart=Vertical?thumb.Top:thumb.Left;
            int thumbEnd=Vertical?thumb.Bottom:thumb.Right;
            // A press inside the thumb starts a drag and suppresses the step below.
            _drag=point>=thumbStart&&point<thumbEnd;
            _dragOffset=point-thumbStart;
            // Arrow zones step 20 pixels; track clicks step one page, at least 20, towards the
            // press point.
            _step=point<Arrow?-20:point>=length-Arrow?20:point<thumbStart?-Math.Max(20,Page):Math.Max(20,Page);
            if(_drag)return;
            SetPosition(Position+_step);
            if(_repeat==null)
            {
                _repeat=new Timer();
                // Created once and reused; the first tick lowers the interval, so holding waits
                // 350 ms and then repeats every 60 ms.
                _repeat.Tick+=(sender,args)=>
                {
                    _repeat.Interval=60;
                    SetPosition(Position+_step);
                };
            }
            _repeat.Interval=350;
            _repeat.Start();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The capture check keeps a drag from continuing if capture was lost without a
            // button-up.
            if(!_drag||!Capture)return;
            Rectangle thumb=Thumb;
            int length=Vertical?Height:Width;
            int thumbLength=Vertical?thumb.Height:thumb.Width;
            // travel is the free track length the thumb's leading edge can move in.
            int travel=length-2*Arrow-thumbLength;
            int point=Vertical?e.Y:e.X;
            // The leading-edge offset is scaled to the scrollable range, and SetPosition clamps
            // results past either end. A thumb that fills the track gives travel 0 and skips the
            // move, avoiding a division by zero.
            if(travel>0)
                SetPosition(Minimum+(int)Math.Round((double)(point-Arrow-_dragOffset)/travel*Math.Max(0,Maximum-Page+1-Minimum)));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if(e.Button!=MouseButtons.Left)return;
            _drag=false;
            if(_repeat!=null)_repeat.Stop();
            Capture=false;
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Runs when capture goes elsewhere without a button-up, so neither a drag nor the
            // repeat timer keeps going.
            if(Capture)return;
            _drag=false;
            if(_repeat!=null)_repeat.Stop();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int lines=SystemInformation.MouseWheelScrollLines;
            // Each 120-unit notch moves by lines times the owner's font height, and a negative
            // system setting scrolls one page. Example: Delta 120, three lines and a 15-pixel font
            // move up 45. Integer division makes a delta below 120 move nothing.
            SetPosition(Position-e.Delta/120*(lines<0?Page:Math.Max(1,lines)*Owner.Font.Height));
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing&&_repeat!=null)_repeat.Dispose();
            base.Dispose(disposing);
        }
    }
}
