/*
 * Draws a backgammon board with Avalonia from bitmap assets, placing every piece by a layout of
 * fractions of the fitted board image, and turns pointer input into checker moves, dice, undo,
 * continue and cube requests, or layout edits. Render caches the static board in an off-screen
 * bitmap and then paints the position on top, using a projected drop preview when one exists. A
 * press starts a gesture, moves track the drag, and release resolves a tap or drop into a
 * CheckerMoveIntent, awaits MoveRequested, then sends any taps queued meanwhile. The layout loads
 * from JSON or an embedded default and is saved when a guide handle is released.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Evvilio.Game;
using System.Diagnostics;
using System.Text.Json;

namespace Evvilio.Client;

/// <summary>
/// One instance owns its gesture, preview and animation state, all touched from the UI thread
/// through pointer handlers and Render; only the bitmap cache is static and shared.
/// </summary>
public sealed class BoardControl : Control
{
    /// <summary>
    /// Static cache keyed by asset file name, so every BoardControl instance reuses the same Bitmap
    /// objects; Load guards it with a lock.
    /// </summary>
    private static readonly Dictionary<string,Bitmap> SharedAssets=new(StringComparer.Ordinal);
    /// <summary>
    /// Each field below goes through Load, so constructing a second control costs no extra
    /// decoding.
    /// </summary>
    private readonly Bitmap perspectiveBoard=Load("bg_board.jpg");
    private readonly Bitmap flatBoard=Load("bearoff_board.png"), boardQuarter=Load("board_quarter.jpg"), boardQuarterH=Load("board_quarter_h.jpg"), boardQuarterV=Load("board_quarter_v.jpg"), boardQuarterHv=Load("board_quarter_hv.jpg"), flatCheckers=Load("checkers_sheet.png"), standingCheckers=Load("checkers_standing.png"), flatDice=Load("dice.png");
    /// <summary>
    /// Index 0..5 holds the faces 2,4,8,16,32,64 in that order; DrawDoublingCube maps the cube
    /// value to this index.
    /// </summary>
    private readonly Bitmap[] doublingCubes=new[]{"2","4","8","16","32","64"}.Select(v=>Load($"gnubg_cube_{v}.svg.png")).ToArray();
    /// <summary>
    /// Off-screen copy of the board image, point numbers and tray dividers, reused across frames
    /// while backdropKey still matches.
    /// </summary>
    private RenderTargetBitmap? backdrop;
    /// <summary>
    /// Any change to size, render scaling, orientation, guide mode or layoutRevision makes Render
    /// rebuild the backdrop; SaveLayout bumps the revision so saved edits show up.
    /// </summary>
    private (Size Size,double Scale,bool Reversed,bool Guide,int Revision) backdropKey;
    /// <summary>
    /// Once creating or drawing the off-screen bitmap throws NotSupportedException or
    /// NotImplementedException, this stays true and Render paints the backdrop directly on every
    /// frame.
    /// </summary>
    private bool backdropUnsupported;
    private int layoutRevision;
    /// <summary>
    /// Ticks about every 16 ms only to repaint; the rocking angle itself comes from elapsed
    /// TickCount64 in DrawDoublingCube, so skipped ticks do not slow the motion.
    /// </summary>
    private readonly DispatcherTimer cubeRockTimer=new(){Interval=TimeSpan.FromMilliseconds(16)};
    private long cubeRockStarted;
    private bool cubeRequestQueued;
    /// <summary>
    /// selected is the source location (1..24 or Move.Bar) or -1; pressPoint feeds the drag
    /// threshold; dragging means a gesture is open, dragActivated that it moved far enough to be a
    /// drag; cubeNoticeGeneration lets stale notice timers recognise they were superseded.
    /// </summary>
    private int selected=-1; private Point pointer,pressPoint; private bool dragging,dragActivated,cubeHovered,cubeNoticeActive; private int cubeNoticeGeneration; private Rect cubeNoticeRect; private LayoutHandle? editingHandle;
    /// <summary>
    /// While moveAnimating is set, the checker at animatedFrom is left out of its stack and drawn
    /// instead at animatedPointer with animatedSide's sprite.
    /// </summary>
    private bool moveAnimating; private int animatedFrom; private Side animatedSide; private Point animatedPointer;
    /// <summary>
    /// Distance in device-independent pixels between press and release below which a gesture counts
    /// as a tap, not a drag.
    /// </summary>
    private const double DragThreshold=7;
    /// <summary>
    /// Caps taps buffered while a move request is in flight; taps beyond this are dropped, not
    /// queued.
    /// </summary>
    private const int MaximumQueuedTaps=3;
    /// <summary>
    /// Each queued tap keeps its source location and the InputTurn seen at press, so
    /// DrainQueuedTaps can skip taps from an earlier turn.
    /// </summary>
    private readonly Queue<(int From,(long SnapshotId,string Signature,string Stamp) Turn)> queuedTaps=new();
    /// <summary>
    /// capturedPointer lets only one pointer drive a gesture; hovered/pressedBoardAction use null
    /// for none, false for the left (undo) button and true for the right one; checkerRequestPending
    /// is true while MoveRequested is being awaited; gestureTurn is InputTurn copied at press.
    /// </summary>
    private IPointer? capturedPointer; private bool? hoveredBoardAction,pressedBoardAction; private bool checkerRequestPending; private (long SnapshotId,string Signature,string Stamp) gestureTurn;
    /// <summary>
    /// Projected position shown and hit-tested while a move request awaits its answer; null
    /// whenever no request is pending.
    /// </summary>
    private GameState? pendingDrop;
    public BoardControl(){PointerPressed+=Pressed;PointerMoved+=Moved;PointerReleased+=Released;cubeRockTimer.Tick+=RefreshCubeRock;PointerExited+=Exited;}
    /// <summary>
    /// These are plain auto-properties, so setting them does not repaint; the host has to call
    /// InvalidateVisual. Reversed mirrors the twelve slot columns left to right; PlayerUsesDark
    /// picks the dark sprites for White.
    /// </summary>
    public GameState State{get;set;}=GameState.Opening(); public IReadOnlyList<Move> LegalMoves{get;set;}=Array.Empty<Move>(); public bool Reversed{get;set;} public bool PlayerUsesDark{get;set;}=true; public bool Perspective{get;set;} public bool ShowLayoutGuide{get;set;}
    /// <summary>
    /// Returns whether the host accepted the move; with several subscribers, the await in
    /// CompleteCheckerGesture sees only the task from the last one invoked.
    /// </summary>
    internal event Func<CheckerMoveIntent,Task<bool>>? MoveRequested;
    public MoveCorrection? MoveCorrection{get;set;}
    /// <summary>
    /// Identity of the turn that input belongs to; a gesture or queued tap whose copy differs from
    /// the current value is silently dropped.
    /// </summary>
    internal (long SnapshotId,string Signature,string Stamp) InputTurn{get;set;} = (1,"opening","");
    public event Action<bool>? DragStateChanged;
    public event Action<object>? InputObserved;
    public event Func<Task>? RollRequested,ContinueRequested,DoubleRequested,UndoRequested; public event Action? LayoutChanged;
    /// <summary>
    /// Host-set flags and labels read by drawing and hit testing; like the properties above,
    /// assigning them does not trigger a repaint.
    /// </summary>
    public bool ManualRollEnabled{get;set;} public bool DiceAnimating{get;set;} public Side AnimationDiceSide{get;set;}=Side.White; public bool OpeningRollVisible{get;set;} public int OpeningHumanDie{get;set;} = 1; public int OpeningOpponentDie{get;set;} = 1; public bool CanUndo{get;set;} public bool CanContinue{get;set;} internal bool HideContinue{get;set;} public bool CanRoll{get;set;} public bool CanDouble{get;set;} public string UndoLabel{get;set;}="Undo"; public string ContinueLabel{get;set;}="Continue"; public string RollLabel{get;set;}="Roll dice"; internal FlowDirection ActionFlowDirection{get;set;}=FlowDirection.LeftToRight; public string CubeMessage{get;set;}="Offer a double, pass, or decline."; public string CubeHoverMessage{get;set;}="Double the stakes";
    /// <summary>
    /// Setting true starts the cube rocking animation; setting false stops it and leaves the cube
    /// at its resting tilt.
    /// </summary>
    public bool CubeRequestQueued
    {
        get=>cubeRequestQueued;
        set
        {
            // Assigning the current value is a no-op, so repeated sets do not restart the rock
            // phase.
            if(cubeRequestQueued==value)return;
            cubeRequestQueued=value;
            // Stopping first and recording a fresh start time makes every new queue begin the rock
            // from phase zero.
            cubeRockTimer.Stop();
            if(value){cubeRockStarted=Environment.TickCount64;cubeRockTimer.Start();}
            InvalidateVisual();
        }
    }
    private void RefreshCubeRock(object? sender,EventArgs args)=>InvalidateVisual();
    public bool IsBusy{get;set;} public Move? LastMove{get;set;} public bool AnalysisMode{get;set;} public IReadOnlyList<Move> AnalysisPlayedMoves{get;set;}=Array.Empty<Move>(); public IReadOnlyList<Move> AnalysisRecommendedMoves{get;set;}=Array.Empty<Move>(); public int AnimationDie1{get;set;} internal double DiceTravel{get;set;} public int AnimationDie2{get;set;} public LayoutSettings Layout{get;private set;}=LoadLayout();
    /// <summary>
    /// Shows a message beside the cube for durationMs milliseconds; each call takes a new
    /// generation number so only the newest timer may hide the notice.
    /// </summary>
    public void ShowCubeNotice(string message,int durationMs=1800)
    {
        CubeMessage=message;
        cubeNoticeActive=true;
        int generation=++cubeNoticeGeneration;
        InvalidateVisual();
        DispatcherTimer.RunOnce(()=>
        {
            // A timer from an older notice or a dismissed one finds a higher generation and leaves
            // the current state alone; e.g. notice A takes generation 1, notice B takes 2, and A's
            // timer then sees 2 and returns.
            if(generation!=cubeNoticeGeneration)return;
            cubeNoticeActive=false;
            // Clearing the rect stops Pressed from treating a tap at its old position as a
            // dismissal.
            cubeNoticeRect=default;
            InvalidateVisual();
        },TimeSpan.FromMilliseconds(durationMs));
    }
    /// <summary>
    /// Raising the generation cancels whatever hide timer is still pending for the notice being
    /// dismissed.
    /// </summary>
    private void DismissCubeNotice()
    {
        cubeNoticeGeneration++;
        cubeNoticeActive=false;
        cubeNoticeRect=default;
        InvalidateVisual();
    }
    /// <summary>
    /// Returns whether a notice was open, so the caller can tell if the input that triggered it was
    /// consumed.
    /// </summary>
    internal bool DismissBoardNotice()
    {
        if(!cubeNoticeActive)return false;
        DismissCubeNotice();
        return true;
    }
    /// <summary>
    /// The lock makes look-up and insertion one step, so two threads cannot decode the same asset
    /// twice; a missing resource throws from AssetLoader.Open and nothing is cached.
    /// </summary>
    private static Bitmap Load(string name)
    {
        lock(SharedAssets)
        {
            if(SharedAssets.TryGetValue(name,out var cached))return cached;
            using var stream=AssetLoader.Open(new Uri("avares://Evvilio.Client/Assets/"+name));
            return SharedAssets[name]=new Bitmap(stream);
        }
    }
    /// <summary>
    /// Any read or JSON error, a null result, or a PointXs not holding exactly 12 values falls back
    /// to the embedded default; LayoutSettings.Default sits outside the try, so a missing embedded
    /// resource still throws.
    /// </summary>
    private static LayoutSettings LoadLayout(){try{if(File.Exists(LayoutFile)){var value=JsonSerializer.Deserialize<LayoutSettings>(File.ReadAllText(LayoutFile));if(value?.PointXs?.Length==12)return LayoutSettings.Normalize(value);}}catch{}return LayoutSettings.Default();}
    /// <summary>
    /// Bumps layoutRevision before writing, so the next Render sees a new backdropKey and redraws
    /// the board; IO exceptions from the directory or file calls propagate to the caller.
    /// </summary>
    public void SaveLayout()
    {
        layoutRevision++;
        Directory.CreateDirectory(LayoutFolder);
        File.WriteAllText(LayoutFile,JsonSerializer.Serialize(Layout,new JsonSerializerOptions{WriteIndented=true}));
        LayoutChanged?.Invoke();
    }
    /// <summary>
    /// Compact JSON of the current layout, the same shape ImportLayout and LoadLayout read.
    /// </summary>
    public string ExportLayout()=>JsonSerializer.Serialize(Layout);
    /// <summary>
    /// Blank text, malformed JSON, or a PointXs without 12 entries is ignored without a message;
    /// because SaveLayout runs inside the same try, a failed write is swallowed too after Layout
    /// has already been replaced.
    /// </summary>
    public void ImportLayout(string json){try{if(string.IsNullOrWhiteSpace(json))return;var value=JsonSerializer.Deserialize<LayoutSettings>(json);if(value?.PointXs?.Length==12){Layout=LayoutSettings.Normalize(value);SaveLayout();InvalidateVisual();}}catch{}}
    /// <summary>
    /// Writes the embedded default to the layout file as well, so the reset survives a restart.
    /// </summary>
    public void ResetLayout(){Layout=LayoutSettings.Default();SaveLayout();InvalidateVisual();}
    /// <summary>
    /// Throws if the embedded default no longer matches pinned values or if Normalize misbehaves on
    /// the two layouts it must replace and on a user-edited one.
    /// </summary>
    internal static void LayoutCalibrationSelfTest()
    {
        var defaults=LayoutSettings.Default();
        // Each compared value must match within 1e-7, so any edit to the embedded layout resource
        // trips this check.
        if(defaults.PointXs.Length!=12 || Math.Abs(defaults.PointXs[0]-0.15935114503816789)>1e-7 || Math.Abs(defaults.BottomBase-0.8917004048582997)>1e-7 || Math.Abs(defaults.NumberBottomY-0.9392712550607287)>1e-7)
            throw new InvalidOperationException("Calibrated board layout changed.");
        var qa=new LayoutSettings{PointXs=[.157,.218,.279,.34,.402,.463,.563,.624,.685,.746,.807,.868],CheckerRadius=.0275,TopBase=.155,BottomBase=.807,StackStep=.068,BarTop=.38,BarBottom=.62,OffTop=.16,OffBottom=.84,NumberTopY=.095,NumberBottomY=.905};
        // LayoutSettings is a class, so == compares references: Normalize hands back the same
        // instance when it keeps the input and a fresh Default when it replaces it.
        if(LayoutSettings.Normalize(qa)==qa)
            throw new InvalidOperationException("Generic QA layout was not migrated.");
        var local=new LayoutSettings{PointXs=[.16202712348322626,.21413276231263384,.2669521770164168,.32119914346895073,.37544610992148464,.43254817987152033,.5738758029978587,.6266952177016417,.6809421841541756,.7337615988579587,.7872947894361171,.8451106352605282],CheckerRadius=.0245,TopBase=.13169164882226977,BottomBase=.8704496788008566,StackStep=.0690578158458244,BarTop=.34261241970021417,BarBottom=.6488222698072805,OffTop=.08886509635974302,OffBottom=.9111349036402568,NumberTopY=.06638115631691646,NumberBottomY=.9411134903640258};
        if(LayoutSettings.Normalize(local)==local)
            throw new InvalidOperationException("Incorrect local layout was not migrated.");
        // Nudging one point x by .001 must be enough for Normalize to keep the layout, because
        // IsKnownIncorrectDefault compares PointXs exactly.
        var custom=LayoutSettings.Default();
        custom.PointXs[0]+=.001;
        if(LayoutSettings.Normalize(custom)!=custom)
            throw new InvalidOperationException("Custom board layout was overwritten.");
    }
    /// <summary>
    /// Renders the control at the window's render scaling into a PNG in the data folder and returns
    /// the file path; each pixel dimension is at least 1 so a zero-sized control still yields a
    /// valid bitmap.
    /// </summary>
    public string SaveLayoutSnapshot()
    {
        Directory.CreateDirectory(LayoutFolder);
        var scale=TopLevel.GetTopLevel(this)?.RenderScaling??1;
        using var bitmap=new RenderTargetBitmap(new PixelSize(Math.Max(1,(int)(Bounds.Width*scale)),Math.Max(1,(int)(Bounds.Height*scale))),new Vector(96*scale,96*scale));
        bitmap.Render(this);
        // The file name carries local time to the second.
        var path=System.IO.Path.Combine(LayoutFolder,$"layout-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        bitmap.Save(path);return path;
    }
    /// <summary>
    /// Static initialisers run in textual order, so LayoutFolder must stay above LayoutFile, which
    /// combines it.
    /// </summary>
    private static readonly string LayoutFolder=ClientPaths.DataDirectory;
    private static readonly string LayoutFile=System.IO.Path.Combine(LayoutFolder,"layout.json");
    private static readonly double[] FarScales=[.80,.83,.86,.89,.92],NearScales=[1.08,1.05,1.02,0.99,0.96];
    private Rect FlatBoard()=>new(48,30,Math.Max(1,Bounds.Width-96),Math.Max(1,Bounds.Height-60));
    private Rect FlatInner()=>FlatBoard().Deflate(new Thickness(86,38));
    private Point Project(Point p)=>!Perspective?p:((Func<Point>)(()=>{var b=FlatBoard();var t=Math.Clamp((p.Y-b.Y)/b.Height,0,1);var s=.84+.16*t;return new Point(b.Center.X+(p.X-b.Center.X)*s,b.Y+18+(p.Y-b.Y)*(b.Height-22)/b.Height);}))();
    private double ScaleAt(double y)=>!Perspective?1:((Func<double>)(()=>{var b=FlatBoard();return .84+.16*Math.Clamp((y-b.Y)/b.Height,0,1);}))();
    private Point Unproject(Point p)=>!Perspective?p:((Func<Point>)(()=>{var b=FlatBoard();var yy=b.Y+(p.Y-b.Y-18)*b.Height/(b.Height-22);var s=.84+.16*Math.Clamp((yy-b.Y)/b.Height,0,1);return new Point(b.Center.X+(p.X-b.Center.X)/s,yy);}))();
    /// <summary>
    /// Paints the backdrop, cached or direct, then either the calibration guide or the game
    /// position; a zero-sized control draws only the base.
    /// </summary>
    public override void Render(DrawingContext c)
    {
        // All piece positions are fractions of this letterboxed rect, sized from the flat board
        // bitmap's aspect ratio even though the board itself is drawn from quarter images.
        base.Render(c);if(Bounds.Width<=0||Bounds.Height<=0)return;var image=ImageDestination(flatBoard);
        // Analysis mode always paints the backdrop directly and leaves the cached bitmap
        // untouched.
        if(AnalysisMode || backdropUnsupported)DrawBackdrop(c,image);
        else
        {
            double scale=TopLevel.GetTopLevel(this)?.RenderScaling??1;
            var key=(Bounds.Size,scale,Reversed,ShowLayoutGuide,layoutRevision);
            if(backdrop is null || backdropKey!=key)
            {
                // The old bitmap is disposed before a new one is made, so a resize never holds two
                // surfaces.
                backdrop?.Dispose();backdrop=null;
                try
                {
                    // Pixel size is the control size times the scaling and the DPI is 96 times the
                    // scaling, so drawing in device-independent units maps one to one onto the
                    // bitmap.
                    backdrop=new RenderTargetBitmap(PixelSize.FromSize(Bounds.Size,scale),new Vector(96*scale,96*scale));
                    // backdropKey is updated only after drawing succeeds, so a failed attempt
                    // leaves no stale key that would match next frame.
                    using var surfaceContext=backdrop.CreateDrawingContext();DrawBackdrop(surfaceContext,image);backdropKey=key;
                }
                catch(Exception ex)when(ex is NotSupportedException or NotImplementedException)
                {
                    backdrop?.Dispose();backdrop=null;backdropUnsupported=true;
                }
            }
            // Draws every pixel into a rect converted back to device-independent size; e.g.
            // 920×600 at scaling 1.5 is a 1380×900 bitmap drawn into 920×600.
            if(backdrop is not null)c.DrawImage(backdrop,new Rect(0,0,backdrop.PixelSize.Width,backdrop.PixelSize.Height),new Rect(backdrop.PixelSize.ToSize(scale)));
            else DrawBackdrop(c,image);
        }
        // In guide mode the markers replace all pieces, dice and buttons.
        if(ShowLayoutGuide)
            DrawLayoutGuide(c,image);
        else DrawImagePosition(c,image);
    }
    /// <summary>
    /// Fills the whole control with the felt colour, then lays the board image over its letterboxed
    /// rect.
    /// </summary>
    private void DrawBackdrop(DrawingContext context,Rect destination)
    {
        context.FillRectangle(new SolidColorBrush(Color.Parse("#073D2D")),new Rect(Bounds.Size));
        DrawSymmetricBoard(context,destination);
        // The guide's own number markers take the place of the point numbers and tray dividers, so
        // they are left out here.
        if(ShowLayoutGuide)return;
        DrawImagePointNumbers(context,destination);
        DrawSharedOffTrayDivider(context,destination);
    }
    /// <summary>
    /// Frees the cached surface when the control leaves the tree; the null field makes the next
    /// Render build a new one.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        backdrop?.Dispose();backdrop=null;base.OnDetachedFromVisualTree(e);
    }
    /// <summary>
    /// Builds the full board from two quarter images: top left as stored, top right from the H
    /// variant, and the two lower quarters as those same images turned 180 degrees about their
    /// centres, which mirrors them both ways.
    /// </summary>
    private void DrawSymmetricBoard(DrawingContext c,Rect d)
    {
        var qw=d.Width/2;var qh=d.Height/2;
        c.DrawImage(boardQuarter,new Rect(boardQuarter.Size),new Rect(d.X,d.Y,qw,qh));
        c.DrawImage(boardQuarterH,new Rect(boardQuarterH.Size),new Rect(d.X+qw,d.Y,qw,qh));
        var lower=new Rect(d.X,d.Y+qh,qw,qh);
        using(c.PushTransform(Matrix.CreateRotation(Math.PI,lower.Center)))c.DrawImage(boardQuarterH,new Rect(boardQuarterH.Size),lower);
        var target=new Rect(d.X+qw,d.Y+qh,qw,qh);
        using(c.PushTransform(Matrix.CreateRotation(Math.PI,target.Center)))c.DrawImage(boardQuarter,new Rect(boardQuarter.Size),target);
    }
    /// <summary>
    /// Fits the bitmap's aspect ratio inside the control, centred; e.g. 1000×500 bounds with ratio
    /// 1.6 gives width 800 at x 100, while 800×800 gives height 500 at y 150.
    /// </summary>
    private Rect ImageDestination(Bitmap image)
    {
        var imageRatio=image.Size.Width/image.Size.Height;
        if(Bounds.Width/Bounds.Height>imageRatio)
        {
            var width=Bounds.Height*imageRatio;
            return new Rect((Bounds.Width-width)/2,0,width,Bounds.Height);
        }
        var height=Bounds.Width/imageRatio;
        return new Rect(0,(Bounds.Height-height)/2,Bounds.Width,height);
    }
    /// <summary>
    /// Later draws cover earlier ones, so the dragged and animated checkers, drawn last, float
    /// above stacks, dice, cube, buttons and arrows.
    /// </summary>
    private void DrawImagePosition(DrawingContext c,Rect d)
    {
        // Stacks, bar and trays come from the pending preview when there is one, while dice and
        // the cube still read the authoritative State.
        var visible=pendingDrop??State;
        for(int p=1;p<=24;p++)DrawImageStack(c,d,visible,p);
        DrawImageBar(c,d,visible);
        // One checker is taken off a side's tray count while a move from location 0 of that side
        // is animating, because the animated checker is drawn separately.
        DrawImageOff(c,d,visible.WhiteOff-(moveAnimating&&animatedFrom==0&&animatedSide==Side.White?1:0),Side.White);
        DrawImageOff(c,d,visible.RedOff-(moveAnimating&&animatedFrom==0&&animatedSide==Side.Red?1:0),Side.Red);
        // Opening roll: each die sits near the centre in its own side's colours, with the human
        // die flagged as the second die so its face cycles the other way.
        if(OpeningRollVisible)
        {
            DrawImageDie(c,d,OpeningOpponentDie,.47,false,Side.Red,.46);
            DrawImageDie(c,d,OpeningHumanDie,.53,false,Side.White,.54,true);
        }
        else if(DiceAnimating)
        {
            // Rolling animation: both dice use AnimationDiceSide colours; only the second is
            // flagged, so the two faces spin in opposite directions.
            DrawImageDie(c,d,AnimationDie1,Layout.DiceY1,false,AnimationDiceSide);
            DrawImageDie(c,d,AnimationDie2,Layout.DiceY2,false,AnimationDiceSide,null,true);
        }
        else if(State.Die1>0)
        {
            // Settled dice use the turn's colours and get a dimming overlay once DieUsed reports
            // them spent.
            DrawImageDie(c,d,State.Die1,Layout.DiceY1,DieUsed(State.Die1,0));
            DrawImageDie(c,d,State.Die2,Layout.DiceY2,DieUsed(State.Die2,1));
        }
        // The cube is hidden in analysis mode, and the undo and roll/continue buttons are also
        // hidden during the opening roll.
        if(!AnalysisMode)DrawDoublingCube(c,d);
        if(!OpeningRollVisible && !AnalysisMode)DrawBoardActions(c,d);
        if(AnalysisMode)
        {
            // Played moves are drawn in red and recommended moves in green, with the recommended
            // arrows painted on top.
            DrawAnalysisPath(c,d,AnalysisPlayedMoves,Color.Parse("#EF5350"),-16);
            DrawAnalysisPath(c,d,AnalysisRecommendedMoves,Color.Parse("#43D17C"),16);
        }
        if(dragging&&dragActivated)
        {
            // A checker dragged from the bar is always White, since OwnsChecker only allows
            // White's bar; otherwise the colour follows the sign of the source point in State.
            var side=selected==Move.Bar?Side.White:State.Points[selected]>0?Side.White:Side.Red;
            DrawImageChecker(c,side,new Point(pointer.X,pointer.Y),d.Width*Layout.CheckerRadius);
        }
        if(moveAnimating)
            DrawImageChecker(c,animatedSide,animatedPointer,d.Width*Layout.CheckerRadius);
    }
    /// <summary>
    /// Points 13..24 form the top row with slot 24−point and points 1..12 the bottom row with slot
    /// point−1, mirrored to 11−slot when Reversed; e.g. point 19 is top slot 5, or 6 when reversed.
    /// At most 12 checkers are drawn and the topmost carries the count when there are more.
    /// </summary>
    private void DrawImageStack(DrawingContext c,Rect d,GameState visible,int point)
    {
        var count=Math.Abs(visible.Points[point]);if(count==0)return;
        bool top=point>=13;int slot=top?24-point:point-1;var centers=PointLayerPositions(Reversed?11-slot:slot,top).Take(Math.Min(count,12)).ToArray();
        for(int index=0;index<centers.Length;index++)
        {
            bool topmost=index==centers.Length-1;
            // The top checker is skipped while it is being dragged or animated away from this
            // point, so it never appears twice.
            if(topmost && ((dragging&&dragActivated&&selected==point)||(moveAnimating&&animatedFrom==point)))continue;
            var p=At(d,centers[index].X,centers[index].Y);
            var radius=d.Width*Layout.CheckerRadius;
            DrawImageChecker(c,visible.Points[point]>0?Side.White:Side.Red,p,radius,count>12&&topmost?count:null);
            // Only the topmost checker can carry the gold press ring.
            if(topmost)DrawPressedChecker(c,p,radius,point);
        }
    }
    /// <summary>
    /// Red's bar checkers go in the upper half and White's in the lower half.
    /// </summary>
    private void DrawImageBar(DrawingContext c,Rect d,GameState visible)
    {
        DrawImageBarSide(c,d,visible.RedBar,Side.Red,true);
        DrawImageBarSide(c,d,visible.WhiteBar,Side.White,false);
    }
    /// <summary>
    /// Shows at most six checkers; the top one is labelled with the count when more than six are on
    /// the bar.
    /// </summary>
    private void DrawImageBarSide(DrawingContext c,Rect d,int count,Side side,bool top)
    {
        if(count<=0)return;
        var centers=BarLayerPositions(top).Take(Math.Min(count,6)).ToArray();
        for(int index=0;index<centers.Length;index++)
        {
            bool topmost=index==centers.Length-1;
            // Only the side to move can have a bar checker in flight, so the top checker is hidden
            // only for that side.
            if(topmost && side==State.Turn && ((dragging&&dragActivated&&selected==Move.Bar)||(moveAnimating&&animatedFrom==Move.Bar)))continue;
            var p=At(d,centers[index].X,centers[index].Y);
            var radius=d.Width*Layout.BarRadius;
            DrawImageChecker(c,side,p,radius,count>6&&topmost?count:null);
            // The press ring is drawn only on White's bar, the one bar OwnsChecker lets the player
            // pick.
            if(topmost && side==Side.White)DrawPressedChecker(c,p,radius,Move.Bar);
        }
    }
    /// <summary>
    /// The ring appears only between press and drag activation, and only while the press's turn is
    /// still the current InputTurn.
    /// </summary>
    private void DrawPressedChecker(DrawingContext context,Point center,double radius,int point)
    {
        if (dragging && !dragActivated && selected==point && gestureTurn==InputTurn)
            context.DrawEllipse(null,new Pen(Brushes.Gold,2),center,radius,radius);
    }
    /// <summary>
    /// Yields 12 centres in three layers: five along the point at multiples of StackStep, four
    /// offset by PointLayer2Offset at half steps, and three offset by PointLayer3Offset at whole
    /// steps 1..3. Top stacks grow downward and bottom stacks upward; the layer offset points away
    /// from the bar. E.g. base .89 and step .068 give a first layer at .89, .822, .754, .686, .618.
    /// </summary>
    private IEnumerable<Point> PointLayerPositions(int slot,bool top)
    {
        double x=Layout.PointXs[slot],direction=x<Layout.BarX?-1:1,sign=top?1:-1,baseY=top?Layout.TopBase:Layout.BottomBase;
        for(int i=0;i<5;i++)yield return new Point(x,baseY+sign*i*Layout.StackStep);
        for(int i=0;i<4;i++)yield return new Point(x+direction*Layout.PointLayer2Offset,baseY+sign*(i+.5)*Layout.StackStep);
        for(int i=0;i<3;i++)yield return new Point(x+direction*Layout.PointLayer3Offset,baseY+sign*(i+1)*Layout.StackStep);
    }
    /// <summary>
    /// Yields six centres: three along BarX, two offset by BarLayer2Offset at half steps, one
    /// offset by BarLayer3Offset; the upper stack grows up from BarTop and the lower one down from
    /// BarBottom, away from the board's middle.
    /// </summary>
    private IEnumerable<Point> BarLayerPositions(bool top)
    {
        double sign=top?-1:1,baseY=top?Layout.BarTop:Layout.BarBottom;
        for(int i=0;i<3;i++)yield return new Point(Layout.BarX,baseY+sign*i*Layout.BarStep);
        for(int i=0;i<2;i++)yield return new Point(Layout.BarX+Layout.BarLayer2Offset,baseY+sign*(i+.5)*Layout.BarStep);
        yield return new Point(Layout.BarX+Layout.BarLayer3Offset,baseY+sign*Layout.BarStep);
    }
    /// <summary>
    /// Shows before, slides one checker from its source's top slot to the top of its landing in
    /// after, then shows after; the position eases with smoothstep t²(3−2t), so t=.25 gives .156
    /// and t=.5 gives .5.
    /// </summary>
    public async Task AnimateMove(GameState before,GameState after,Move move,int durationMs)
    {
        var d=ImageDestination(flatBoard);
        animatedSide=before.Turn;animatedFrom=move.From;
        State=before;
        var start=LocationCenter(d,before,move.From,animatedSide,true);
        var end=LocationCenter(d,after,move.To,animatedSide,false);
        moveAnimating=true;
        long started=Stopwatch.GetTimestamp();
        while(true)
        {
            var elapsed=Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // A duration of zero or less exits at once, so the division below never sees zero.
            if(elapsed>=durationMs)break;
            var t=elapsed/durationMs;
            var ease=t*t*(3-2*t);
            animatedPointer=new Point(start.X+(end.X-start.X)*ease,start.Y+(end.Y-start.Y)*ease);
            InvalidateVisual();
            // The wait never runs past the remaining time, so the last frame lands close to the
            // end and frames come at most 33 ms apart.
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(33,durationMs-elapsed)));
        }
        // animatedFrom is reset so stacks stop hiding their top checker before State switches to
        // the final position.
        moveAnimating=false;animatedFrom=-1;State=after;InvalidateVisual();
    }
    /// <summary>
    /// Centre of the top checker at a location. Bar and points use the current count, at least one
    /// slot; the off tray uses the count-th slot, White upward from OffBottom and Red downward from
    /// OffTop, e.g. WhiteOff 3 lands at OffBottom − 2×OffStep. For a landing in the after position
    /// the count already includes the moved checker.
    /// </summary>
    private Point LocationCenter(Rect d,GameState state,int location,Side side,bool source)
    {
        if(location==Move.Bar){int barCount=side==Side.Red?state.RedBar:state.WhiteBar;var p=BarLayerPositions(side==Side.Red).Take(Math.Max(1,Math.Min(barCount,6))).Last();return At(d,p.X,p.Y);}
        if(location==Move.Off)return At(d,Reversed?Layout.OffRightX:Layout.OffLeftX,side==Side.White?Layout.OffBottom-Math.Max(0,state.WhiteOff-1)*Layout.OffStep:Layout.OffTop+Math.Max(0,state.RedOff-1)*Layout.OffStep);
        bool top=location>=13;int slot=top?24-location:location-1;if(Reversed)slot=11-slot;int count=Math.Abs(state.Points[location]);if(source)count=Math.Max(1,count);
        var stack=PointLayerPositions(slot,top).Take(Math.Max(1,Math.Min(count,12))).ToArray();
        return At(d,stack[^1].X,stack[^1].Y);
    }
    /// <summary>
    /// Draws each move as a filled arrow outline; several moves are spread sideways by 8 pixels
    /// around the middle, so three moves sit at offsets −8, 0 and 8.
    /// </summary>
    private void DrawAnalysisPath(DrawingContext c,Rect d,IReadOnlyList<Move> moves,Color color,double offset)
    {
        var brush=new SolidColorBrush(color);
        var outline=new Pen(new SolidColorBrush(Color.FromArgb(250,255,255,255)),1.5);
        double body=Math.Max(2.6,d.Width*.0032),head=Math.Max(14,d.Width*.026),skirt=body*2.5;
        var ordered=moves.ToArray();
        for(int row=0;row<ordered.Length;row++)
        {
        var move=ordered[row];
        var start=AnalysisLocationCenter(d,move.From,State.Turn);
        var end=AnalysisLocationCenter(d,move.To,State.Turn);
        var dx=end.X-start.X;var dy=end.Y-start.Y;
        // Length is at least 1, so a move whose ends coincide still gets a valid unit vector.
        var length=Math.Max(1,Math.Sqrt(dx*dx+dy*dy));
        var ux=dx/length;var uy=dy/length;
        var nx=-uy;var ny=ux;
        var rowOffset=(row-(ordered.Length-1)/2.0)*8;
        start=new Point(start.X+nx*rowOffset,start.Y+ny*rowOffset);
        end=new Point(end.X+nx*rowOffset,end.Y+ny*rowOffset);
        // The head is capped at 42% of the arrow length, so short moves still show some shaft.
        var barb=Math.Min(head,length*.42);
        var tipBase=new Point(end.X-ux*barb,end.Y-uy*barb);
        var geometry=new StreamGeometry();
        using(var g=geometry.Open())
        {
            // Seven vertices: shaft edge, out to the barb, the tip, the other barb, and back along
            // the other shaft edge.
            g.BeginFigure(new Point(start.X+nx*body,start.Y+ny*body),true);
            g.LineTo(new Point(tipBase.X+nx*body,tipBase.Y+ny*body));
            g.LineTo(new Point(tipBase.X+nx*skirt,tipBase.Y+ny*skirt));
            g.LineTo(end);
            g.LineTo(new Point(tipBase.X-nx*skirt,tipBase.Y-ny*skirt));
            g.LineTo(new Point(tipBase.X-nx*body,tipBase.Y-ny*body));
            g.LineTo(new Point(start.X-nx*body,start.Y-ny*body));
            g.EndFigure(true);
        }
        c.DrawGeometry(brush,outline,geometry);
        }
    }
    /// <summary>
    /// Uses fixed depths rather than stack tops: points at 30% or 70% of the height, the bar at the
    /// middle, and the off tray at 24% for Red or 76% for White.
    /// </summary>
    private Point AnalysisLocationCenter(Rect d,int location,Side side)
    {
        if(location==Move.Bar)return At(d,Layout.BarX,.5);
        if(location==Move.Off)return At(d,Reversed?Layout.OffRightX:Layout.OffLeftX,side==Side.White?.76:.24);
        bool top=location>=13;int slot=top?24-location:location-1;if(Reversed)slot=11-slot;
        var p=PointLayerPositions(slot,top).First();
        return At(d,p.X,top?.30:.70);
    }
    /// <summary>
    /// Draws standing checkers in the tray column chosen by Reversed: Red from OffTop downward and
    /// White from OffBottom upward, OffStep apart.
    /// </summary>
    private void DrawImageOff(DrawingContext c,Rect d,int count,Side side)
    {
        bool top=side==Side.Red;
        for(int i=0;i<count;i++)DrawStandingChecker(c,side,new Point(d.X+d.Width*(Reversed?Layout.OffRightX:Layout.OffLeftX),d.Y+d.Height*(top?Layout.OffTop+i*Layout.OffStep:Layout.OffBottom-i*Layout.OffStep)),d.Width*Layout.OffWidth,d.Width*Layout.OffHeight);
    }
    private void DrawSharedOffTrayDivider(DrawingContext c,Rect d)
    {
        DrawOffTrayDivider(c,d,Layout.OffLeftX);
        DrawOffTrayDivider(c,d,Layout.OffRightX);
    }
    /// <summary>
    /// Each divider sits at the board's vertical middle, sized from the board's width and height.
    /// </summary>
    private static void DrawOffTrayDivider(DrawingContext c,Rect d,double nx)
    {
        double center=d.X+d.Width*nx,y=d.Y+d.Height*.5;
        double w=d.Width*.052,h=d.Height*.058;
        var shadow=new Rect(center-w/2+3,y-h/2+4,w,h);
        c.FillRectangle(new SolidColorBrush(Color.FromArgb(135,45,17,6)),shadow,3);
        var outer=new Rect(center-w/2,y-h/2,w,h);
        c.FillRectangle(new SolidColorBrush(Color.Parse("#9B481D")),outer,3);
        c.DrawRectangle(null,new Pen(new SolidColorBrush(Color.Parse("#D98A48")),2),outer,3);
        var inner=outer.Deflate(new Thickness(6,7));
        c.FillRectangle(new SolidColorBrush(Color.Parse("#713015")),inner,2);
        c.DrawRectangle(null,new Pen(new SolidColorBrush(Color.FromArgb(150,248,169,91)),1),inner,2);
    }
    /// <summary>
    /// White uses the dark sprites when PlayerUsesDark is set, and Red always uses the opposite
    /// set.
    /// </summary>
    private bool UsesDark(Side side)=>side==Side.White?PlayerUsesDark:!PlayerUsesDark;
    /// <summary>
    /// Column 1 of the sprite sheet holds the dark checker and column 0 the light one; the crop is
    /// scaled to a square of twice the radius.
    /// </summary>
    private void DrawImageChecker(DrawingContext c,Side side,Point center,double radius,int? count=null)
    {
        var columnWidth=flatCheckers.Size.Width/2;
        int column=UsesDark(side)?1:0;
        double x=column==0?136:columnWidth+88,width=column==0?657:661;
        var source=new Rect(x,100,width,695);
        var destination=new Rect(center.X-radius,center.Y-radius,radius*2,radius*2);
        c.DrawImage(flatCheckers,source,destination);
        if(count is int value)DrawCheckerCount(c,center,radius,value,UsesDark(side));
    }
    /// <summary>
    /// The count uses light text on dark checkers and dark text on light ones, at least 11 units
    /// high.
    /// </summary>
    private static void DrawCheckerCount(DrawingContext c,Point center,double radius,int value,bool dark)
    {
        var text=new FormattedText(value.ToString(),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Arial",FontStyle.Normal,FontWeight.Bold,FontStretch.Normal),Math.Max(11,radius*.75),new SolidColorBrush(Color.Parse(dark?"#FFF4DB":"#32140D")));
        c.DrawText(text,new Point(center.X-text.Width/2,center.Y-text.Height/2));
    }
    /// <summary>
    /// Crops the middle band of the chosen half of the standing-checker sheet and stretches it into
    /// the given width and height.
    /// </summary>
    private void DrawStandingChecker(DrawingContext c,Side side,Point center,double width,double height)
    {
        double cell=standingCheckers.Size.Width/2;int column=UsesDark(side)?1:0;
        var source=new Rect(column*cell+cell*.06,standingCheckers.Size.Height*.32,cell*.88,standingCheckers.Size.Height*.38);
        c.DrawImage(standingCheckers,source,new Rect(center.X-width/2,center.Y-height/2,width,height));
    }
    /// <summary>
    /// Without a roll nothing is dimmed, and with no dice left everything is. Distinct dice are
    /// dimmed once their value has left RemainingDice. For doubles the first die dims at two or
    /// fewer remaining and the second only when none remain, e.g. 3 left dims neither and 1 left
    /// dims only the first.
    /// </summary>
    private bool DieUsed(int value,int index)
    {
        if(State.Die1==0)return false;
        if(State.RemainingDice.Count==0)return true;
        if(State.Die1!=State.Die2)return !State.RemainingDice.Contains(value);
        return State.RemainingDice.Count<=(1-index)*2;
    }
    /// <summary>
    /// Cycles the face shown while dice travel: steps = ceil(min(travel,1)×5), added for the first
    /// die and 6−steps for the second. E.g. final face 4 at travel .3 gives steps 2, so the first
    /// die shows 6 and the second shows 2; zero travel shows the final face.
    /// </summary>
    internal static int DisplayedDiceFace(int finalFace,double travel,bool secondDie)
    {
        finalFace=Math.Clamp(finalFace,1,6);
        if(travel<=0)return finalFace;
        int steps=(int)Math.Ceiling(Math.Min(travel,1)*5);
        int offset=secondDie?6-steps:steps;
        return (finalFace-1+offset)%6+1;
    }
    private void DrawImageDie(DrawingContext c,Rect d,int value,double ny,bool used,Side? side=null,double? nx=null,bool secondDie=false)
    {
        // Faces only cycle during the roll animation or the opening roll; settled dice always show
        // their own value.
        double travel=(DiceAnimating||OpeningRollVisible)?DiceTravel:0;
        int frame=DisplayedDiceFace(value,travel,secondDie)-1;
        var dieSide=side??State.Turn;
        // Row 1 of the dice sheet is the dark set and row 0 the light set.
        int row=UsesDark(dieSide)?1:0;
        var faceSize=flatDice.Size;
        double w=faceSize.Width/6,h=faceSize.Height/2;
        double[] offsets=[78,64,52,38,26,12];
        var source=new Rect(frame*w+offsets[frame],row*h+(row==0?66:18),273,273);
        double size=d.Width*Layout.DiceSize,cx=d.X+d.Width*(nx??Layout.DiceX),y=d.Y+d.Height*ny;
        // Dice above the middle drift left and those below drift right by up to 1.3 sizes, lifted
        // on a sine arc that peaks at travel .5 with .38 of a size.
        double direction=ny<.5?-1:1,arc=Math.Sin(Math.PI*travel)*size*.38;
        var destination=new Rect(cx-size/2+direction*travel*size*1.3,y-size/2-arc,size,size);
        // Translating to the origin, rotating and translating back turns the die about its own
        // centre by up to .6π at full travel.
        var motion=Matrix.CreateTranslation(-destination.Center.X,-destination.Center.Y)*Matrix.CreateRotation(direction*travel*Math.PI*.6)*Matrix.CreateTranslation(destination.Center.X,destination.Center.Y);
        using(c.PushTransform(motion))c.DrawImage(flatDice,source,destination);
        if(used)
        {
            bool dark=row==1;
            // The spent overlay is tinted to match the row's colours and inset by 8% on each side.
            var overlay=new SolidColorBrush(Color.FromArgb(178,dark?(byte)90:(byte)255,dark?(byte)32:(byte)240,dark?(byte)24:(byte)208));
            c.FillRectangle(overlay,new Rect(destination.X+size*.08,destination.Y+size*.08,size*.84,size*.84),(float)(size*.13));
        }
    }
    /// <summary>
    /// The side is 6.67% of the board width clamped to 53..83, e.g. 60 at width 900. An unowned
    /// cube sits in the off-tray column at mid height; an owned one is centred horizontally, near
    /// the top for Red and near the bottom for White.
    /// </summary>
    private Rect DoublingCubeRect(Rect d)
    {
        double size=Math.Clamp(d.Width*.0667,53,83);
        double nx=State.CubeOwner is null?(Reversed?Layout.OffRightX:Layout.OffLeftX):.5;
        double ny=State.CubeOwner switch{Side.Red=>.105,Side.White=>.895,_=>.5};
        double x=d.X+d.Width*nx,y=d.Y+d.Height*ny;
        return new Rect(x-size/2,y-size/2,size,size);
    }
    private void DrawDoublingCube(DrawingContext c,Rect d)
    {
        double nx=State.CubeOwner is null?(Reversed?Layout.OffRightX:Layout.OffLeftX):.5;
        double ny=State.CubeOwner switch{Side.Red=>.105,Side.White=>.895,_=>.5};
        double x=d.X+d.Width*nx;
        var destination=DoublingCubeRect(d);
        // A value of 1 or less shows the 64 face; values with no face of their own also fall to
        // the last image.
        int displayed=State.CubeValue<=1?64:Math.Clamp(State.CubeValue,2,64);
        int index=displayed switch{2=>0,4=>1,8=>2,16=>3,32=>4,_=>5};
        // The cube always rests tilted by −π/18, that is −10 degrees.
        double angle=-Math.PI/18;
        if(CubeRequestQueued)
        {
            // The phase repeats every 1400 ms, and 1−4|phase−.5| is a triangle wave from −1 to +1
            // and back, adding up to ±π/15; phase .25 adds nothing and .5 adds the full 12
            // degrees.
            double phase=(Environment.TickCount64-cubeRockStarted)%1400/1400.0;
            angle+=(1-4*Math.Abs(phase-.5))*Math.PI/15;
        }
        using(c.PushTransform(Matrix.CreateRotation(angle,destination.Center)))
            c.DrawImage(doublingCubes[index],new Rect(doublingCubes[index].Size),destination);
        // A timed notice wins over the hover hint, and an empty message draws no label.
        var message=cubeNoticeActive?CubeMessage:cubeHovered?CubeHoverMessage:"";
        if(!string.IsNullOrWhiteSpace(message))
        {
            // The label is laid out right to left with the Hebrew culture, whatever
            // ActionFlowDirection says.
            var label=new FormattedText(message,System.Globalization.CultureInfo.GetCultureInfo("he-IL"),FlowDirection.RightToLeft,new Typeface("Arial",FontStyle.Normal,FontWeight.SemiBold,FontStretch.Normal),13,new SolidColorBrush(Color.Parse("#FFF2CB")));
            // The label stays 8 units inside the board edges.
            var textX=Math.Clamp(x-label.Width/2,d.X+8,d.Right-label.Width-8);
            // With the cube near the top the label goes below it; otherwise above.
            var textY=ny<.3?destination.Bottom+7:destination.Top-label.Height-7;
            var textBackground=new Rect(textX-8,textY-4,label.Width+16,label.Height+8);
            // Only a notice records its rect, so tapping a hover hint never counts as a dismissal.
            cubeNoticeRect=cubeNoticeActive?textBackground:default;
            c.FillRectangle(new SolidColorBrush(Color.FromArgb(235,0x07,0x1b,0x21)),textBackground,6);
            c.DrawRectangle(null,new Pen(new SolidColorBrush(Color.Parse(cubeNoticeActive?"#FFE17B":"#C89545")),cubeNoticeActive?2:1),textBackground,6);
            c.DrawText(label,new Point(textX,textY));
        }
    }
    /// <summary>
    /// Normally slot s is labelled s+1 below and 24−s above; reversed it is 12−s below and 13+s
    /// above, e.g. slot 0 shows 1 and 24, or 12 and 13.
    /// </summary>
    private void DrawImagePointNumbers(DrawingContext c,Rect d)
    {
        for(int slot=0;slot<12;slot++)
        {
            int near=slot+1,far=24-slot;
            if(Reversed){near=12-slot;far=13+slot;}
            DrawImagePointNumber(c,d,near,Layout.NumberBottomXs[slot],Layout.NumberBottomY);
            DrawImagePointNumber(c,d,far,Layout.NumberTopXs[slot],Layout.NumberTopY);
        }
    }
    /// <summary>
    /// The number is at least 9 units high, with a faint copy one unit down and right as a shadow.
    /// </summary>
    private void DrawImagePointNumber(DrawingContext c,Rect d,int value,double nx,double ny)
    {
        var center=At(d,nx,ny);
        double size=Math.Max(9,d.Width*Layout.PointNumberSize);
        var shadow=new FormattedText(value.ToString(),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Arial",FontStyle.Normal,FontWeight.Bold,FontStretch.Normal),size,new SolidColorBrush(Color.FromArgb(105,255,220,155)));
        var text=new FormattedText(value.ToString(),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Arial",FontStyle.Normal,FontWeight.Bold,FontStretch.Normal),size,new SolidColorBrush(Color.Parse("#553823")));
        c.DrawText(shadow,new Point(center.X-shadow.Width/2+1,center.Y-shadow.Height/2+1));
        c.DrawText(text,new Point(center.X-text.Width/2,center.Y-text.Height/2));
    }
    /// <summary>
    /// Draws the undo button on the left and roll/continue on the right unless HideContinue; a
    /// button is enabled only when not busy and its action is available.
    /// </summary>
    private void DrawBoardActions(DrawingContext context,Rect board)
    {
        if(State.Finished) return;
        foreach(var right in new[]{false,true})
        {
            if(right&&HideContinue)continue;
            bool enabled=!IsBusy&&(right?CanRoll||CanContinue:CanUndo);
            // A pressed colour beats hover, and hover beats the resting colour; a disabled button
            // always uses the flat colour.
            var background=enabled?(pressedBoardAction==right?"#34475C":hoveredBoardAction==right?"#4D6579":right?"#285A59":"#3B5165"):"#243D48";
            DrawBoardAction(context,BoardActionLayout(board,right),Color.Parse(background),enabled);
        }
    }
    private Rect BoardActionRect(Rect board,bool right)=>BoardActionLayout(board,right).Bounds;
    /// <summary>
    /// Gap is 6 units only when an icon exists, and ContentWidth adds text, icon and gap.
    /// </summary>
    internal readonly record struct BoardActionGeometry(Rect Bounds,FormattedText Text,FormattedText? Icon,bool IconOnLeft)
    {
        public double Gap=>Icon is null?0:6;
        public double ContentWidth=>Text.Width+(Icon?.Width??0)+Gap;
    }
    /// <summary>
    /// The right button shows RollLabel while CanRoll and ContinueLabel otherwise; undo's arrow is
    /// mirrored for right-to-left flow, and IconOnLeft is true for undo in left-to-right and for
    /// the right button in right-to-left.
    /// </summary>
    internal BoardActionGeometry BoardActionLayout(Rect board,bool right)
    {
        bool rightToLeft=ActionFlowDirection==FlowDirection.RightToLeft;
        string label=right?CanRoll?RollLabel:ContinueLabel:UndoLabel;
        string? iconText=right?CanRoll?null:"✓":rightToLeft?"↷":"↶";
        var typeface=new Typeface("Arial",FontStyle.Normal,FontWeight.Bold,FontStretch.Normal);
        FormattedText Shape(string value,double size,FlowDirection direction)=>new(value,System.Globalization.CultureInfo.InvariantCulture,direction,typeface,size,Brushes.White);
        var layout=new BoardActionGeometry(default,Shape(label,15,ActionFlowDirection),iconText is null?null:Shape(iconText,15,FlowDirection.LeftToRight),right==rightToLeft);
        // Buttons span at most 34% of the board, at least 78. Content too wide for that minus 28
        // units of padding shrinks the font proportionally with the gap held fixed: max 200 and
        // content 190 with gap 6 gives 15×(172−6)/184 ≈ 13.5.
        double maxWidth=Math.Max(78,board.Width*.34);
        if(layout.ContentWidth>maxWidth-28)
        {
            double size=15*(maxWidth-28-layout.Gap)/(layout.ContentWidth-layout.Gap);
            layout=layout with{Text=Shape(label,size,ActionFlowDirection),Icon=iconText is null?null:Shape(iconText,size,FlowDirection.LeftToRight)};
        }
        // Width is content plus padding, held between 8.5% of the board clamped to 78..118 and the
        // maximum; height is 5% of the board clamped to 34..46.
        double width=Math.Clamp(layout.ContentWidth+28,Math.Clamp(board.Width*.085,78,118),maxWidth);
        double height=Math.Clamp(board.Height*.05,34,46);
        // The buttons are centred at 31% and 69% of the board width, on its vertical middle.
        return layout with{Bounds=new Rect(board.X+board.Width*(right?.69:.31)-width/2,board.Center.Y-height/2,width,height)};
    }
    /// <summary>
    /// The fill stays opaque, while text and icon drop to 60% opacity when disabled; the icon sits
    /// before or after the text as IconOnLeft says.
    /// </summary>
    private static void DrawBoardAction(DrawingContext context,BoardActionGeometry layout,Color fill,bool enabled)
    {var(rect,text,icon,iconFirst)=layout;
        context.FillRectangle(new SolidColorBrush(fill),rect,7);
        using var opacity=context.PushOpacity(enabled?1d:.6);
        double x=rect.Center.X-layout.ContentWidth/2;
        if(icon is not null)context.DrawText(icon,new Point(iconFirst?x:x+text.Width+layout.Gap,rect.Center.Y-icon.Height/2));
        double textX=iconFirst&&icon is not null?x+icon.Width+layout.Gap:x;
        context.DrawText(text,new Point(textX,rect.Center.Y-text.Height/2));
    }
    /// <summary>
    /// Marks every layout anchor: twelve positions per point in layer colours, six per bar, fifteen
    /// off-tray slots for each tray, both dice and every point number. Slots are drawn unmirrored,
    /// with the left tray from the top and the right tray from the bottom, the same geometry
    /// FindLayoutHandle uses to pick handles.
    /// </summary>
    private void DrawLayoutGuide(DrawingContext c,Rect d)
    {
        var white=Color.Parse("#111111");var red=Color.Parse("#FF9D18");var yellow=Color.Parse("#FFE13B");var blue=Color.Parse("#36A7FF");var purple=Color.Parse("#A875FF");
        double radius=d.Width*Layout.CheckerRadius;var home=Color.Parse("#E930C5");var outer=Color.Parse("#31CFE8");
        for(int slot=0;slot<12;slot++)
        {
            var top=PointLayerPositions(slot,true).ToArray();
            var bottom=PointLayerPositions(slot,false).ToArray();
            for(int i=0;i<12;i++)
            {
                var layerColor=i<5?white:i<9?home:outer;
                CircleSlot(c,d,top[i].X,top[i].Y,radius,layerColor);
                CircleSlot(c,d,bottom[i].X,bottom[i].Y,radius,layerColor);
            }
        }
        foreach(bool top in new[]{true,false})
        {
            var bar=BarLayerPositions(top).ToArray();
            for(int i=0;i<bar.Length;i++)CircleSlot(c,d,bar[i].X,bar[i].Y,d.Width*Layout.BarRadius,i<3?red:i<5?home:outer);
        }
        for(int i=0;i<15;i++)
        {
            RectSlot(c,d,Layout.OffLeftX,Layout.OffTop+i*Layout.OffStep,d.Width*Layout.OffWidth,d.Width*Layout.OffHeight,yellow);
            RectSlot(c,d,Layout.OffRightX,Layout.OffBottom-i*Layout.OffStep,d.Width*Layout.OffWidth,d.Width*Layout.OffHeight,yellow);
        }
        RectSlot(c,d,Layout.DiceX,Layout.DiceY1,d.Width*Layout.DiceSize,d.Width*Layout.DiceSize,blue);
        RectSlot(c,d,Layout.DiceX,Layout.DiceY2,d.Width*Layout.DiceSize,d.Width*Layout.DiceSize,blue);
        for(int slot=0;slot<12;slot++)
        {
            NumberSlot(c,d,24-slot,Layout.NumberTopXs[slot],Layout.NumberTopY,purple);
            NumberSlot(c,d,slot+1,Layout.NumberBottomXs[slot],Layout.NumberBottomY,purple);
        }
    }
    /// <summary>
    /// Draws a faint disc with a crosshair and a centre dot at a normalized position.
    /// </summary>
    private static void CircleSlot(DrawingContext c,Rect d,double nx,double ny,double radius,Color color)
    {
        var p=new Point(d.X+d.Width*nx,d.Y+d.Height*ny);
        var pen=new Pen(new SolidColorBrush(color),2);
        c.DrawEllipse(new SolidColorBrush(Color.FromArgb(22,color.R,color.G,color.B)),pen,p,radius,radius);
        c.DrawLine(pen,new Point(p.X-radius,p.Y),new Point(p.X+radius,p.Y));
        c.DrawLine(pen,new Point(p.X,p.Y-radius),new Point(p.X,p.Y+radius));
        c.DrawEllipse(new SolidColorBrush(color),null,p,3,3);
    }
    /// <summary>
    /// The rectangle's corner radius is at most 5 and never more than half its height.
    /// </summary>
    private static void RectSlot(DrawingContext c,Rect d,double nx,double ny,double width,double height,Color color)
    {
        var p=new Point(d.X+d.Width*nx,d.Y+d.Height*ny);var r=new Rect(p.X-width/2,p.Y-height/2,width,height);
        var pen=new Pen(new SolidColorBrush(color),2);
        c.DrawRectangle(new SolidColorBrush(Color.FromArgb(26,color.R,color.G,color.B)),pen,r,Math.Min(5,height/2));
        c.DrawLine(pen,new Point(r.X,p.Y),new Point(r.Right,p.Y));
        c.DrawLine(pen,new Point(p.X,r.Y),new Point(p.X,r.Bottom));
        c.DrawEllipse(new SolidColorBrush(color),null,p,3,3);
    }
    /// <summary>
    /// Every number marker uses a fixed 30×20 box, whatever the board size.
    /// </summary>
    private static void NumberSlot(DrawingContext c,Rect d,int value,double nx,double ny,Color color)
    {
        var p=At(d,nx,ny);var text=new FormattedText(value.ToString(),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Arial",FontStyle.Normal,FontWeight.Bold,FontStretch.Normal),12,new SolidColorBrush(color));
        var box=new Rect(p.X-15,p.Y-10,30,20);
        c.DrawRectangle(new SolidColorBrush(Color.FromArgb(80,20,8,30)),new Pen(new SolidColorBrush(color),1.5),box,4);
        c.DrawText(text,new Point(p.X-text.Width/2,p.Y-text.Height/2));
    }
    private void DrawBearOffTrays(DrawingContext c,Rect b,Rect inner)
    {
        var gold=new Pen(new SolidColorBrush(Color.Parse("#A96835")),2);
        var wood=new SolidColorBrush(Color.Parse("#35190F"));
        var left=new Rect(b.X+30,inner.Y,inner.X-b.X-42,inner.Height);
        var right=new Rect(inner.Right+12,inner.Y,b.Right-inner.Right-42,inner.Height);
        DrawQuad(c,left,wood,gold);DrawQuad(c,right,wood,gold);
        DrawOffStack(c,left,State.WhiteOff,Side.White,true);DrawOffStack(c,right,State.RedOff,Side.Red,false);
    }
    private void DrawOffStack(DrawingContext c,Rect tray,int count,Side side,bool top)
    {
        if(count<=0)return;var step=Math.Min(23,(tray.Height-24)/Math.Max(1,count));
        for(int i=0;i<count;i++){double logicalY=top?tray.Y+14+i*step:tray.Bottom-14-i*step;Point p=Project(new Point(tray.Center.X,logicalY));DrawEdgeChecker(c,p,side,ScaleAt(logicalY));}
    }
    private void DrawEdgeChecker(DrawingContext c,Point p,Side side,double scale)
    {
        bool dark=side==Side.White?PlayerUsesDark:!PlayerUsesDark;
        double rx=23*scale,ry=6*scale;float radius=(float)ry;
        c.FillRectangle(new SolidColorBrush(Color.FromArgb(95,0,0,0)),new Rect(p.X-rx+1,p.Y-ry+3,rx*2,ry*2),radius);
        var brush=new LinearGradientBrush{StartPoint=new RelativePoint(0,0,RelativeUnit.Relative),EndPoint=new RelativePoint(0,1,RelativeUnit.Relative),GradientStops=[new GradientStop(Color.Parse(dark?"#8A4A35":"#FFF4D8"),0),new GradientStop(Color.Parse(dark?"#3A120D":"#C99D62"),1)]};
        c.FillRectangle(brush,new Rect(p.X-rx,p.Y-ry,rx*2,ry*2),radius);
        c.DrawRectangle(null,new Pen(new SolidColorBrush(Color.Parse(dark?"#210907":"#8B5E2E")),1.5),new Rect(p.X-rx,p.Y-ry,rx*2,ry*2),radius);
    }
    private void DrawDice(DrawingContext c,Rect inner,double bar)
    {
        var cy=inner.Center.Y;double cx=inner.Center.X;
        DrawDie(c,Project(new Point(cx,cy-43)),State.Die1,ScaleAt(cy-43));
        DrawDie(c,Project(new Point(cx,cy+43)),State.Die2,ScaleAt(cy+43));
    }
    private void DrawDie(DrawingContext c,Point center,int value,double scale)
    {
        bool dark=State.Turn==Side.White?PlayerUsesDark:!PlayerUsesDark;
        double s=18*scale;var r=new Rect(center.X-s,center.Y-s,s*2,s*2);
        c.FillRectangle(new SolidColorBrush(Color.FromArgb(80,0,0,0)),new Rect(r.X+3,r.Y+4,r.Width,r.Height),6);
        c.FillRectangle(new SolidColorBrush(Color.Parse(dark?"#5A2018":"#FFF0D0")),r,6);
        c.DrawRectangle(null,new Pen(new SolidColorBrush(Color.Parse(dark?"#220806":"#A16E39")),1.5),r,6);
        double p=s*.48;
        Point[] pips=value switch
        {
            0=>[],
            1=>[center],
            2=>[new Point(center.X-p,center.Y-p),new Point(center.X+p,center.Y+p)],
            3=>[new Point(center.X-p,center.Y-p),center,new Point(center.X+p,center.Y+p)],
            4=>[new Point(center.X-p,center.Y-p),new Point(center.X+p,center.Y-p),new Point(center.X-p,center.Y+p),new Point(center.X+p,center.Y+p)],
            5=>[new Point(center.X-p,center.Y-p),new Point(center.X+p,center.Y-p),center,new Point(center.X-p,center.Y+p),new Point(center.X+p,center.Y+p)],
            _=>[new Point(center.X-p,center.Y-p),new Point(center.X-p,center.Y),new Point(center.X-p,center.Y+p),new Point(center.X+p,center.Y-p),new Point(center.X+p,center.Y),new Point(center.X+p,center.Y+p)]
        };
        var color=new SolidColorBrush(Color.Parse(dark?"#FFF1D2":"#2A1710"));
        foreach(var pip in pips)c.DrawEllipse(color,null,pip,2.7*scale,2.7*scale);
    }
    private void DrawQuad(DrawingContext c,Rect r,IBrush? fill,Pen? pen=null)
        => DrawPolygon(c,new[]{Project(r.TopLeft),Project(r.TopRight),Project(r.BottomRight),Project(r.BottomLeft)},fill,pen);
    private void DrawInsetRail(DrawingContext c,Rect r,double d,string color)
    {
        var inset=new Rect(r.X+d,r.Y+d,r.Width-2*d,r.Height-2*d);
        DrawQuad(c,inset,null,new Pen(new SolidColorBrush(Color.Parse(color)),Perspective?5:4));
    }
    private static void DrawPolygon(DrawingContext c,Point[] points,IBrush? fill,Pen? pen)
    {
        var g=new StreamGeometry();using(var x=g.Open()){x.BeginFigure(points[0],true);for(int i=1;i<points.Length;i++)x.LineTo(points[i]);x.EndFigure(true);}
        c.DrawGeometry(fill,pen,g);
    }
    private void DrawTriangle(DrawingContext c,double x,double y,double width,double height,bool down,bool light)
        => DrawPolygon(c,new[]{Project(new Point(x,y)),Project(new Point(x+width,y)),Project(new Point(x+width/2,y+(down?height:-height)))},new SolidColorBrush(Color.Parse(light?"#E7D1A2":"#6F211C")),null);
    private void DrawPointNumbers(DrawingContext c,Rect inner,double pw,double bar)
    {
        for(int slot=0;slot<12;slot++)
        {
            double x=SlotX(slot,inner,pw,bar)+pw/2;
            int near=slot+1,far=24-slot;
            if(Reversed){near=12-slot;far=13+slot;}
            DrawNumber(c,near,Project(new Point(x,inner.Bottom+20)));
            DrawNumber(c,far,Project(new Point(x,inner.Y-20)));
        }
    }
    private static void DrawNumber(DrawingContext c,int value,Point p)
    {
        var text=new FormattedText(value.ToString(),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Arial",FontStyle.Normal,FontWeight.Normal,FontStretch.Normal),11,new SolidColorBrush(Color.Parse("#F3D9A8")));
        c.DrawText(text,new Point(p.X-text.Width/2,p.Y-text.Height/2));
    }
    private void DrawStack(DrawingContext c,int point,Rect inner,double pw,double bar)
    {
        int count=Math.Abs(State.Points[point]);if(count==0)return;
        bool top=point>=13;int slot=top?24-point:point-1;
        if(Reversed)slot=11-slot;
        double x=SlotX(slot,inner,pw,bar)+pw/2;
        double radius=Math.Min(pw*.47,24),step=Math.Max(8,inner.Height*.43-radius*2-12)/4;
        var checkers=new List<(int Index,double X,double Y,double Scale)>();
        for(int i=0;i<count;i++)
        {
            int row=i%5,overflow=i/5;double y=top?inner.Y+radius+8+row*step:inner.Bottom-radius-8-row*step;
            double direction=x<inner.Center.X?1:-1;double travel=x+overflow*radius*.72*direction;
            double legacyScale=radius/22*(top?FarScales[row]:NearScales[row]);
            checkers.Add((i,travel,y,legacyScale));
        }
        foreach(var checker in checkers.OrderBy(v=>v.Y))
        {
            if(dragging&&selected==point&&checker.Index==count-1)continue;
            DrawChecker(c,Project(new Point(checker.X,checker.Y)),State.Points[point]>0?Side.White:Side.Red,checker.Scale,selected==point&&checker.Index==count-1,0);
        }
    }
    private void DrawBar(DrawingContext c,Rect inner)
    {
        var center=inner.Center;
        for(int i=0;i<State.WhiteBar;i++){double y=center.Y+30+i*24;DrawChecker(c,Project(new Point(center.X,y)),Side.White,.85*ScaleAt(y),false,0);}
        for(int i=0;i<State.RedBar;i++){double y=center.Y-30-i*24;DrawChecker(c,Project(new Point(center.X,y)),Side.Red,.85*ScaleAt(y),false,0);}
    }
    private void DrawChecker(DrawingContext c,Point p,Side side,double scale,bool selected=false,double logicalY=0)
    {
        double radius=22*scale*(selected?1.08:1);
        bool dark=side==Side.White?PlayerUsesDark:!PlayerUsesDark;
        c.DrawEllipse(new SolidColorBrush(Color.FromArgb(85,0,0,0)),null,new Point(p.X+2,p.Y+5),radius,radius*.72);
        var brush=new RadialGradientBrush{Center=new RelativePoint(.38,.30,RelativeUnit.Relative),GradientOrigin=new RelativePoint(.30,.22,RelativeUnit.Relative),RadiusX=new RelativeScalar(.75,RelativeUnit.Relative),RadiusY=new RelativeScalar(.75,RelativeUnit.Relative),GradientStops=[new GradientStop(Color.Parse(dark?"#8A4937":"#FFF7E2"),0),new GradientStop(Color.Parse(dark?"#4A1B16":"#E2C08C"),.72),new GradientStop(Color.Parse(dark?"#250B08":"#9A6737"),1)]};
        var outline=new Pen(new SolidColorBrush(Color.Parse(dark?"#180605":"#7A4A25")),2);
        c.DrawEllipse(brush,outline,p,radius,radius*.72);
        c.DrawEllipse(null,new Pen(new SolidColorBrush(Color.FromArgb(110,255,255,255)),1.2),p,Math.Max(2,radius-5),Math.Max(2,radius*.72-5));
    }
    private static double SlotX(int slot,Rect inner,double pw,double bar)=>inner.X+(slot<6?slot*pw:6*pw+bar+(slot-6)*pw);
    private void DrawTarget(DrawingContext c,int point,Rect inner,double pw,double bar)
    {
        if(point==Move.Off)return;Point p;
        if(point==Move.Bar)p=inner.Center;
        else{bool top=point>=13;int slot=top?24-point:point-1;if(Reversed)slot=11-slot;p=new Point(SlotX(slot,inner,pw,bar)+pw/2,top?inner.Y+inner.Height*.34:inner.Bottom-inner.Height*.34);}
        p=Project(p);
        c.DrawEllipse(new SolidColorBrush(Color.FromArgb(165,238,190,72)),null,p,9,7);
    }
    private void WheelChanged(object? s,PointerWheelEventArgs e)
    {
        if(!ShowLayoutGuide)return;
        Layout.CheckerRadius=Math.Clamp(Layout.CheckerRadius+Math.Sign(e.Delta.Y)*.001,.018,.045);SaveLayout();InvalidateVisual();e.Handled=true;
    }
    /// <summary>
    /// Builds a handle for every guide marker and returns the nearest one within max(18, checker
    /// radius in pixels) of the press, or null. Base handles use depth 0 and step handles the depth
    /// of their slot; when distances tie, OrderBy keeps the handle added first.
    /// </summary>
    private LayoutHandle? FindLayoutHandle(Point screen)
    {
        var image=ImageDestination(flatBoard);
        var handles=new List<LayoutHandle>();
        for(int slot=0;slot<12;slot++)
        {
            var top=PointLayerPositions(slot,true).ToArray();
            var bottom=PointLayerPositions(slot,false).ToArray();
            for(int i=0;i<12;i++)
            {
                string topKind=i<5?i==0?"PointTop":"PointTopStep":i<9?"PointLayer2":"PointLayer3";
                handles.Add(new LayoutHandle(topKind,slot,i,At(image,top[i].X,top[i].Y)));
                string bottomKind=i<5?i==0?"PointBottom":"PointBottomStep":i<9?"PointLayer2":"PointLayer3";
                handles.Add(new LayoutHandle(bottomKind,slot,i,At(image,bottom[i].X,bottom[i].Y)));
            }
            handles.Add(new LayoutHandle("NumberTop",slot,0,At(image,Layout.NumberTopXs[slot],Layout.NumberTopY)));
            handles.Add(new LayoutHandle("NumberBottom",slot,0,At(image,Layout.NumberBottomXs[slot],Layout.NumberBottomY)));
        }
        foreach(bool top in new[]{true,false})
        {
            var bar=BarLayerPositions(top).ToArray();
            for(int i=0;i<bar.Length;i++)
            {
                string kind=i<3?i==0?top?"BarTop":"BarBottom":top?"BarTopStep":"BarBottomStep":i<5?"BarLayer2":"BarLayer3";
                handles.Add(new LayoutHandle(kind,0,i,At(image,bar[i].X,bar[i].Y)));
            }
        }
        for(int i=0;i<15;i++)
        {
            handles.Add(new LayoutHandle("OffLeft",0,i,At(image,Layout.OffLeftX,Layout.OffTop+i*Layout.OffStep)));
            handles.Add(new LayoutHandle("OffRight",0,i,At(image,Layout.OffRightX,Layout.OffBottom-i*Layout.OffStep)));
        }
        handles.Add(new LayoutHandle("Dice",0,0,At(image,Layout.DiceX,Layout.DiceY1)));
        handles.Add(new LayoutHandle("Dice",1,0,At(image,Layout.DiceX,Layout.DiceY2)));
        var nearest=handles.OrderBy(h=>Distance(h.Center,screen)).First();
        return Distance(nearest.Center,screen)<=Math.Max(18,image.Width*Layout.CheckerRadius)?nearest:null;
    }
    /// <summary>
    /// Moves one layout value to follow the pointer, converted to fractions clamped to .03..97
    /// across and .02..98 down. Base handles move a point or anchor; step handles turn the offset
    /// into a step by dividing by depth, e.g. a top-point handle at depth 3 dragged to .36 with
    /// TopBase .15 sets StackStep to .07.
    /// </summary>
    private void UpdateLayout(LayoutHandle h,Point screen)
    {
        var image=ImageDestination(flatBoard);
        double nx=Math.Clamp((screen.X-image.X)/image.Width,.03,.97);
        double ny=Math.Clamp((screen.Y-image.Y)/image.Height,.02,.98);
        // The offset is measured from the point's x and flipped so positive always points away
        // from the bar, then clamped to ±.08.
        double LayerOffset(LayoutHandle handle,double x)
        {
            double direction=Layout.PointXs[handle.Index]<Layout.BarX?-1:1;
            return Math.Clamp((x-Layout.PointXs[handle.Index])/direction,-.08,.08);
        }
        switch(h.Kind)
        {
            // Dragging a base handle moves only that slot's x but sets TopBase or BottomBase for
            // every point.
            case "PointTop":Layout.PointXs[h.Index]=nx;Layout.TopBase=ny;break;
            case "PointBottom":Layout.PointXs[h.Index]=nx;Layout.BottomBase=ny;break;
            case "PointTopStep":Layout.StackStep=Math.Clamp((ny-Layout.TopBase)/h.Depth,.025,.12);break;
            case "PointBottomStep":Layout.StackStep=Math.Clamp((Layout.BottomBase-ny)/h.Depth,.025,.12);break;
            case "PointLayer2":Layout.PointLayer2Offset=LayerOffset(h,nx);break;
            case "PointLayer3":Layout.PointLayer3Offset=LayerOffset(h,nx);break;
            case "NumberTop":Layout.NumberTopXs[h.Index]=nx;Layout.NumberTopY=ny;break;
            case "NumberBottom":Layout.NumberBottomXs[h.Index]=nx;Layout.NumberBottomY=ny;break;
            case "BarTop":Layout.BarX=nx;Layout.BarTop=ny;break;
            case "BarBottom":Layout.BarX=nx;Layout.BarBottom=ny;break;
            case "BarTopStep":Layout.BarStep=Math.Clamp((Layout.BarTop-ny)/h.Depth,.02,.10);break;
            case "BarBottomStep":Layout.BarStep=Math.Clamp((ny-Layout.BarBottom)/h.Depth,.02,.10);break;
            case "BarLayer2":Layout.BarLayer2Offset=Math.Clamp(nx-Layout.BarX,-.08,.08);break;
            case "BarLayer3":Layout.BarLayer3Offset=Math.Clamp(nx-Layout.BarX,-.08,.08);break;
            // The first off slot moves the tray's end; a later slot sets the shared OffStep from
            // its distance, so both trays always use the same step.
            case "OffLeft":Layout.OffLeftX=nx;if(h.Depth==0)Layout.OffTop=ny;else Layout.OffStep=Math.Clamp((ny-Layout.OffTop)/h.Depth,.015,.06);break;
            case "OffRight":Layout.OffRightX=nx;if(h.Depth==0)Layout.OffBottom=ny;else Layout.OffStep=Math.Clamp((Layout.OffBottom-ny)/h.Depth,.015,.06);break;
            case "Dice":Layout.DiceX=nx;if(h.Index==0)Layout.DiceY1=ny;else Layout.DiceY2=ny;break;
        }
    }
    /// <summary>
    /// Kind names the layout value the handle edits; Index is the slot or die; Depth is the
    /// position within the stack.
    /// </summary>
    private readonly record struct LayoutHandle(string Kind,int Index,int Depth,Point Center);
    /// <summary>
    /// Maps fractions of the board rect to control coordinates.
    /// </summary>
    private static Point At(Rect d,double nx,double ny)=>new Point(d.X+d.Width*nx,d.Y+d.Height*ny);
    private static double Distance(Point a,Point b){double x=a.X-b.X,y=a.Y-b.Y;return Math.Sqrt(x*x+y*y);}
    private bool HitDice(Point screen)
    {
        var image=ImageDestination(flatBoard);
        var nx=(screen.X-image.X)/image.Width;
        var ny=(screen.Y-image.Y)/image.Height;
        return Math.Abs(nx-Layout.DiceX)<Layout.DiceSize*.8&&(Math.Abs(ny-Layout.DiceY1)<Layout.DiceSize*.8||Math.Abs(ny-Layout.DiceY2)<Layout.DiceSize*.8);
    }
    /// <summary>
    /// Maps a release point to a board location: −1 outside the board or far from any point, Off in
    /// the outer 13% on either side, Bar within .035 of BarX, else the nearest point column within
    /// .045. The bottom half gives 1..12 and the top half 13..24, so slot 2 gives point 3 or 22,
    /// and point 10 or 15 when Reversed.
    /// </summary>
    private int Hit(Point screen)
    {
        Rect image=ImageDestination(flatBoard);
        double nx=(screen.X-image.X)/image.Width;
        double ny=(screen.Y-image.Y)/image.Height;
        if(nx<0||nx>1||ny<0||ny>1)return -1;
        if(nx<.13||nx>.87)return Move.Off;
        if(Math.Abs(nx-Layout.BarX)<.035)return Move.Bar;
        int best=Enumerable.Range(0,12).OrderBy(i=>Math.Abs(Layout.PointXs[i]-nx)).First();
        if(Math.Abs(Layout.PointXs[best]-nx)>.045)return -1;
        int slot=Reversed?11-best:best;
        return ny>=.5?slot+1:24-slot;
    }
    /// <summary>
    /// When set, taps made while IsBusy still start gestures and are queued, not refused.
    /// </summary>
    internal bool BufferTapsDuringAnimation{get;set;}
    /// <summary>
    /// Order of precedence: analysis and captured pointers, finished games, non-left mouse buttons,
    /// the cube notice, the cube, the two buttons, guide handles, and only then a checker gesture.
    /// </summary>
    private async void Pressed(object? s,PointerPressedEventArgs e)
    {
        // Presses from a second pointer are ignored while a gesture already holds capture.
        if(AnalysisMode||capturedPointer is not null)return;
        var screen=e.GetPosition(this);
        var properties=e.GetCurrentPoint(this).Properties;
        // A finished game consumes every press so nothing below reacts.
        if(State.Finished)
        {
            e.Handled=true;
            return;
        }
        // A right click is a shortcut for Undo, not a tap to cancel.
        if(e.Pointer.Type==PointerType.Mouse&&!properties.IsLeftButtonPressed)
        {
            if(properties.IsRightButtonPressed&&!IsBusy&&CanUndo&&UndoRequested is not null)
            {
                e.Handled=true;
                await UndoRequested();
            }
            return;
        }
        var image=ImageDestination(flatBoard);
        // A visible notice is dismissed before anything else, even a cube or checker lying under
        // it.
        if(cubeNoticeActive&&cubeNoticeRect.Contains(screen))
        {
            e.Handled=true;
            DismissCubeNotice();
            return;
        }
        // Treat a doubling cube like the modern handling of small objects in
        // mobile games: preserve its original visual size, but search a larger
        // pointer target before falling through to checker logic.
        if(DoublingCubeRect(image).Inflate(8).Contains(screen))
        {
            // The press is consumed even when doubling is not allowed, so it never reaches the
            // checker logic.
            e.Handled=true;
            if(CanDouble && DoubleRequested is not null)await DoubleRequested();
            return;
        }
        // Undo is tested first; on the right button, roll takes precedence over continue when both
        // are possible.
        if(!IsBusy&&BoardActionRect(image,false).Contains(screen)&&CanUndo&&UndoRequested is not null)
        {
            MarkBoardActionPressed(false);
            e.Handled=true;
            await UndoRequested();
        }
        else if(!IsBusy&&!HideContinue&&BoardActionRect(image,true).Contains(screen)&&CanRoll&&RollRequested is not null)
        {
            MarkBoardActionPressed(true);
            e.Handled=true;
            await RollRequested();
        }
        else if(!IsBusy&&!HideContinue&&BoardActionRect(image,true).Contains(screen)&&CanContinue&&ContinueRequested is not null)
        {
            MarkBoardActionPressed(true);
            e.Handled=true;
            await ContinueRequested();
        }
        else
        {
        // In guide mode presses only pick layout handles; a press that misses a handle, or comes
        // while busy, does nothing.
        if(ShowLayoutGuide)
        {
            if(!IsBusy)
            {
                editingHandle=FindLayoutHandle(screen);
                if(editingHandle is not null)
                {
                    e.Handled=true;
                    capturedPointer=e.Pointer;
                    e.Pointer.Capture(this);
                }
            }
            return;
        }
        // Select the visibly top checker in the nearest filled stack.
        int from=HitChecker(screen);
        if(!BeginCheckerGesture(from,screen))
        {
            // Refused presses are reported through InputObserved with the location, the busy flag,
            // the turn and the first die.
            InputObserved?.Invoke(new{Event="press_ignored",Location=from,Busy=IsBusy,State.Turn,Die=State.Die1});
            return;
        }
        e.Handled=true;
        // Capture keeps Moved and Released coming to this control even when the pointer leaves its
        // bounds.
        capturedPointer=e.Pointer;
        e.Pointer.Capture(this);
        }
    }
    /// <summary>
    /// Hover feedback for the cube and the buttons follows every pointer; everything after the
    /// capture check only follows the captured one.
    /// </summary>
    private void Moved(object? s,PointerEventArgs e)
    {
        var screen=e.GetPosition(this);
        var image=ImageDestination(flatBoard);
        bool cubeTarget=DoublingCubeRect(image).Inflate(8).Contains(screen);
        if(cubeTarget!=cubeHovered)
        {
            cubeHovered=cubeTarget;
            InvalidateVisual();
        }
        // The right button is tested first and is ignored while HideContinue is set.
        bool? boardAction=!HideContinue&&BoardActionRect(image,true).Contains(screen)?true:BoardActionRect(image,false).Contains(screen)?false:(bool?)null;
        if(boardAction!=hoveredBoardAction)
        {
            hoveredBoardAction=boardAction;
            InvalidateVisual();
        }
        if(capturedPointer!=e.Pointer)return;
        // Handle edits change Layout live but are saved only on release; in guide mode the cached
        // backdrop holds only the board image, so the markers move without rebuilding it.
        if(editingHandle is {} handle)
        {
            UpdateLayout(handle,screen);
            InvalidateVisual();
        }
        else if(dragging&&!checkerRequestPending&&!IsBusy&&gestureTurn==InputTurn&&OwnsChecker(selected))
        {
            pointer=screen;
            // DragStateChanged(true) fires once, when the pointer first moves DragThreshold units
            // from the press.
            if(!dragActivated&&Distance(screen,pressPoint)>=DragThreshold)
            {
                dragActivated=true;
                DragStateChanged?.Invoke(true);
            }
            if(dragActivated)InvalidateVisual();
        }
    }
    private void MarkBoardActionPressed(bool right)
    {
        pressedBoardAction=right;
        InvalidateVisual();
    }
    private async void Released(object? s,PointerReleasedEventArgs e)
    {
        // A right-button release leaves a button's pressed look alone, since right clicks are the
        // undo shortcut, not a button press.
        if(pressedBoardAction is not null&&e.InitialPressMouseButton!=MouseButton.Right){pressedBoardAction=null;InvalidateVisual();}
        // Only the pointer that opened the gesture completes it.
        if(capturedPointer!=e.Pointer)return;
        capturedPointer=null;
        e.Handled=true;
        // capturedPointer is cleared before capture is released, so if releasing raises
        // capture-lost, OnPointerCaptureLost leaves the gesture for CompleteCheckerGesture.
        var completedLayoutHandle=editingHandle;editingHandle=null;e.Pointer.Capture(null);
        if(completedLayoutHandle is not null)
        {
            // Releasing a layout handle saves at once, which also raises the revision that
            // rebuilds the backdrop.
            SaveLayout();
            InvalidateVisual();
            return;
        }
        await CompleteCheckerGesture(e.GetPosition(this));
    }
    protected override void OnPointerCaptureLost(Avalonia.Input.PointerCaptureLostEventArgs e)
    {
        // Capture lost any other way cancels the gesture or handle edit without sending a move.
        if(capturedPointer==e.Pointer){capturedPointer=null;editingHandle=null;ClearGesture();InvalidateVisual();}
        base.OnPointerCaptureLost(e);
    }
    /// <summary>
    /// Opens a gesture when the visible position, preview included, has a White checker at from, so
    /// a checker already shown at its drop landing can be picked. Outside buffering the turn must
    /// be White's with dice rolled, and while busy a gesture opens only if a request is pending or
    /// buffering is on.
    /// </summary>
    internal bool BeginCheckerGesture(int from,Point position)
    {
        var visiblePosition=pendingDrop??State;
        if(visiblePosition.Finished) return false;
        bool buffered=IsBusy&&BufferTapsDuringAnimation;
        if(!OwnsChecker(visiblePosition,from)||(!buffered&&(State.Turn!=Side.White||State.Die1==0))||(IsBusy&&!checkerRequestPending&&!buffered))return false;
        selected=from;
        pointer=pressPoint=position;
        gestureTurn=InputTurn;
        dragging=true;
        InvalidateVisual();
        return true;
    }
    /// <summary>
    /// Ends the gesture: drags resolve by their drop target and taps by the highest die. While a
    /// request is in flight, taps are queued instead; otherwise the intent is previewed, sent, and
    /// queued taps follow only if it was accepted.
    /// </summary>
    internal async Task CompleteCheckerGesture(Point release)
    {
        if(!dragging)return;
        int from=selected;
        var gestureTurn=this.gestureTurn;
        // Touch and Apple Pencil routinely produce a few pixels between press and release.
        bool drag=dragActivated||Distance(release,pressPoint)>=DragThreshold;
        // The gesture is cleared before any await, so new presses can open gestures while this
        // request is pending.
        ClearGesture();InvalidateVisual();
        // A gesture from an earlier turn is dropped, as is any gesture once the game has finished.
        if(gestureTurn!=InputTurn||State.Finished)return;
        if(checkerRequestPending || (IsBusy&&BufferTapsDuringAnimation))
        {
            // Only taps are queued, up to MaximumQueuedTaps; drags made during a pending request
            // are discarded.
            if(!drag && queuedTaps.Count<MaximumQueuedTaps)
            {
                queuedTaps.Enqueue((from,gestureTurn));
                InputObserved?.Invoke(new { Event="tap_queued",Location=from });
            }
            return;
        }
        // A direct send also needs White to move, the control not busy, and a MoveRequested
        // subscriber.
        if(State.Turn!=Side.White||IsBusy||MoveRequested is null)return;
        CheckerMoveIntent? intent=drag
            ? ResolveDrop(from,Hit(release))
            : ResolveTap(from);
        if(intent is null)
        {
            InputObserved?.Invoke(new { Event=drag?"drop_cancelled":"tap_no_legal_move",Location=from });
            return;
        }
        // While this flag is set, further taps queue up and drags cannot activate.
        checkerRequestPending=true;
        try
        {
            // Taps that bear off are sent without a preview; drags and every other tap show the
            // projected position at once.
            if(drag || intent.Moves[0].To!=Move.Off)
            {
                // Immediate visual validation, without giving this snapshot authority.
                // A rejected projection must never corrupt the authoritative state.
                pendingDrop=ProjectDrop(intent);
                InvalidateVisual();
            }
            InputObserved?.Invoke(new { Event=drag?"drop_sent":"tap_sent",Location=from,intent.ReplacesLastMove });
            bool accepted=await MoveRequested(intent);
            // The preview is removed before draining, so queued taps resolve against State and
            // LegalMoves as the host left them after accepting.
            pendingDrop=null;
            InvalidateVisual();
            // Queued taps are sent only after acceptance; on rejection the finally block throws
            // them away.
            if(accepted)await DrainQueuedTaps();
        }
        finally
        {
            // Runs even if MoveRequested throws, so the queue, the preview and the pending flag
            // never outlive this request.
            pendingDrop=null;queuedTaps.Clear();checkerRequestPending=false;InvalidateVisual();
        }
    }
    /// <summary>
    /// For the host once it stops being busy: sends taps buffered during an animation while the
    /// pending flag keeps new taps queueing behind them.
    /// </summary>
    internal async Task FlushAnimationTaps()
    {
        if(IsBusy||checkerRequestPending||queuedTaps.Count==0)return;
        checkerRequestPending=true;
        try{await DrainQueuedTaps();}
        finally{queuedTaps.Clear();checkerRequestPending=false;}
    }
    internal void DiscardQueuedTaps()=>queuedTaps.Clear();
    /// <summary>
    /// True when taps are waiting and nothing would stop FlushAnimationTaps from sending them.
    /// </summary>
    internal bool HasReadyQueuedTaps=>!IsBusy&&!checkerRequestPending&&queuedTaps.Count>0;
    /// <summary>
    /// Sends queued taps in order, each resolved against the current LegalMoves; stale-turn taps
    /// and taps with no legal move are skipped, and the loop stops on rejection, busy, a finished
    /// game, Red's turn or an empty queue.
    /// </summary>
    private async Task DrainQueuedTaps()
    {
        while(!IsBusy&&!State.Finished&&State.Turn==Side.White&&queuedTaps.TryDequeue(out var tap))
        {
            if(tap.Turn!=InputTurn)continue;
            var followUp=ResolveTap(tap.From);
            if(followUp is null)continue;
            if(MoveRequested is null)continue;
            InputObserved?.Invoke(new{Event="queued_tap_sent",Location=tap.From});
            if(!await MoveRequested(followUp))break;
        }
    }
    /// <summary>
    /// DragStateChanged(false) fires only when a true was raised, so subscribers always see matched
    /// pairs.
    /// </summary>
    private void ClearGesture(){dragging=false;selected=-1;if(dragActivated)DragStateChanged?.Invoke(false);dragActivated=false;}
    private bool OwnsChecker(int point)=>OwnsChecker(State,point);
    /// <summary>
    /// Only White can be moved from here: the bar needs WhiteBar above zero and a point needs a
    /// positive count.
    /// </summary>
    private static bool OwnsChecker(GameState position,int point)=>point==Move.Bar?position.WhiteBar>0:point is>=1 and<=24 && position.Points[point]>0;
    /// <summary>
    /// Returns the White location with a drawn checker centre nearest the press, within 1.08 radii;
    /// any visible checker in a stack selects the point, not just the top one, and a later
    /// candidate wins ties because of &lt;=.
    /// </summary>
    private int HitChecker(Point screen)
    {
        var image=ImageDestination(flatBoard);
        // Hit-test the preview state, not the authoritative board waiting for the post-drag response.
        var position=pendingDrop??State;
        double best=double.PositiveInfinity;
        int hit=-1;
        void Consider(int point,IEnumerable<Point> centers,int count,double radius)
        {
            foreach(var center in centers.Take(count))
            {
                var p=At(image,center.X,center.Y);double distance=Distance(p,screen);
                // The target scales with the board width, so hit areas follow the drawn checker
                // size.
                double target=image.Width*radius*1.08;
                if(distance<=target&&distance<=best){best=distance;hit=point;}
            }
        }
        for(int point=1;point<=24;point++)
        {
            if(position.Points[point]<=0)continue;
            bool top=point>=13;
            int slot=top?24-point:point-1;
            Consider(point,PointLayerPositions(Reversed?11-slot:slot,top),Math.Min(position.Points[point],12),Layout.CheckerRadius);
        }
        if(position.WhiteBar>0)Consider(Move.Bar,BarLayerPositions(false),Math.Min(position.WhiteBar,6),Layout.BarRadius);
        return hit;
    }
    /// <summary>
    /// Picks the legal move from the source that uses the highest die, the first listed on ties;
    /// from point 8 with a 3-1 roll that is 8→5, not 8→7.
    /// </summary>
    private CheckerMoveIntent? ResolveTap(int from)
    {
        var move=LegalMoves.Where(m=>m.From==from).OrderByDescending(m=>m.Die).FirstOrDefault();
        // A tap is neither a drop nor a replacement of the last move.
        return move is null?null:new([move],false,false);
    }
    /// <summary>
    /// Tries in order: a direct legal move to the target, then replacing the last move with a
    /// listed alternative, then a multi-move chain. Chains are prefixes of full legal sequences
    /// that keep moving the same checker and end at the target, preferring the highest first die,
    /// then more moves; with 3-1, dragging 8 to 4 gives 8→5→4.
    /// </summary>
    private CheckerMoveIntent? ResolveDrop(int from,int to)
    {
        // A drop on its own source or anywhere Hit cannot map is cancelled.
        if(!OwnsChecker(from)||to==from||to<0||to>24)return null;
        var direct=LegalMoves.Where(m=>m.From==from&&m.To==to).OrderByDescending(m=>m.Die).FirstOrDefault();
        if(direct is not null)return new([direct],true,false);
        var correction=MoveCorrection;
        // Applies only when the dragged checker sits where the last move landed and an alternative
        // lands on the drop point.
        if(correction?.Original.To==from&&correction.Alternatives.FirstOrDefault(move=>move.To==to) is {} alternative)
            return new([alternative],true,true);
        var compound=BackgammonRules.LegalTurnSequences(State).Select(sequence=>sequence.TakeWhile((move,index)=>index==0?move.From==from:move.From==sequence[index-1].To).ToArray()).Where(moves=>moves.Length>1&&moves[^1].To==to).OrderByDescending(moves=>moves[0].Die).ThenByDescending(moves=>moves.Length).FirstOrDefault();
        return compound is null?null:new(compound,true,false);
    }
    internal GameState? DropPreview=>pendingDrop;
    internal bool IsDraggingChecker=>dragging&&dragActivated;
    /// <summary>
    /// Plays the intent on a copy of State, so a rejected request never touches the real position;
    /// returns null when a move fails to apply, in which case the request is still sent but no
    /// preview shows.
    /// </summary>
    private GameState? ProjectDrop(CheckerMoveIntent intent)
    {
        var projection=State.Clone();
        if(intent.ReplacesLastMove&&MoveCorrection?.Original is {} original)
        {
            // Undoing the replaced move takes its checker off the landing and, if it hit, puts the
            // Red blot back and takes it off Red's bar, returns the checker to its source and
            // gives the die back. With 8→5 hitting, point 5 goes to −1, RedBar loses one, point 8
            // gains one and the 3 returns.
            projection.Points[original.To]--;
            if(original.Hit)
            {
                projection.Points[original.To]=-1;
                projection.RedBar--;
            }
            if(original.From==Move.Bar)projection.WhiteBar++;
            else projection.Points[original.From]++;
            projection.RemainingDice.Add(original.Die);
        }
        try{foreach(var move in intent.Moves)BackgammonRules.Apply(projection,move);return projection;}
        catch(InvalidOperationException){return null;}
    }

    /// <summary>
    /// Drives BeginCheckerGesture and CompleteCheckerGesture on a 920×600 board with gated handlers
    /// and throws on the first failed expectation: rapid taps, a failed acknowledgement, correction
    /// previews, bear-off, a tap on a drop landing, outside drops and two-move drops.
    /// </summary>
    internal static async Task CheckerInputRegression()
    {
        const double width=920,height=600;
        var board=new BoardControl();board.Measure(new Size(width,height));board.Arrange(new Rect(0,0,width,height));
        var image=board.ImageDestination(board.flatBoard);
        var submitted=new List<CheckerMoveIntent>();
        var gate=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        CheckerMoveIntent? dropIntent=null;
        // Centre of the first checker of a bottom point, using slot point−1, which holds because
        // the test board is not reversed.
        Point PointCenter(int point)=>BoardControl.At(image,board.Layout.PointXs[point-1],board.Layout.BottomBase);
        void Position(GameState state)
        {
            board.State=state;
            board.LegalMoves=BackgammonRules.LegalNextMoves(state);
        }

        Position(RegressionOpening());
        board.MoveRequested+=GateSubmission;

        Verify(board.BeginCheckerGesture(8,PointCenter(7)),"tap did not start");
        var first=board.CompleteCheckerGesture(PointCenter(7)+new Vector(3,0));
        // A press captures the turn's legal dice. The acknowledgement for the
        // first command is still pending, yet the second tap must remain valid.
        Verify(submitted.Count==1&&submitted[0].Moves[0]==new Move(8,5,3,false),"tap did not use its picked source and higher die");
        // Succeeds because checkerRequestPending lets a busy board open gestures while the first
        // request waits.
        Verify(board.BeginCheckerGesture(6,PointCenter(6)),"rapid tap was discarded while the first command waited");
        await board.CompleteCheckerGesture(PointCenter(6));
        // The second tap sits in the queue until the gate lets the first request finish.
        Verify(submitted.Count==1,"rapid tap was sent before confirmation");
        gate.SetResult(true);
        await first;
        Verify(submitted.Count==2&&submitted[1].Moves[0]==new Move(6,5,1,false),"rapid tap did not use the newly confirmed dice");

        Position(RegressionOpening());submitted.Clear();gate=new(TaskCreationOptions.RunContinuationsAsynchronously);
        Verify(board.BeginCheckerGesture(8,PointCenter(8)),"failed-ack first tap did not start");
        var failedAcknowledgement=board.CompleteCheckerGesture(PointCenter(8));
        Verify(board.BeginCheckerGesture(6,PointCenter(6)),"failed-ack rapid tap did not start");
        await board.CompleteCheckerGesture(PointCenter(6));
        gate.SetResult(false);await failedAcknowledgement;
        // A false answer clears the queue, so the buffered tap is never sent.
        Verify(submitted.Count==1,"uncertain outcome replayed a queued tap");

        board.MoveRequested-=GateSubmission;
        var correctionBase=RegressionOpening();
        correctionBase.Points[5]=-1;
        correctionBase.Points[19]++;
        var primary=new Move(8,5,3,true);
        var alternative=new Move(8,7,1,false);
        var correctionAfter=correctionBase.Clone();BackgammonRules.Apply(correctionAfter,primary);
        Position(correctionAfter);
        board.MoveCorrection=new MoveCorrection(primary,[alternative]);
        dropIntent=null;
        gate=new(TaskCreationOptions.RunContinuationsAsynchronously);
        board.MoveRequested+=DeclineSubmission;
        Verify(board.BeginCheckerGesture(5,PointCenter(5)),"could not pick the last moved checker");
        var declined=board.CompleteCheckerGesture(PointCenter(7));
        Verify(dropIntent is{ReplacesLastMove:true}&&dropIntent.IsDrop&&dropIntent.Moves.Single()==alternative
            && board.DropPreview is{} correctedState && correctedState.Points[7]==1 && correctedState.Points[5]==-1 && correctedState.RedBar==0
            && board.State.Points[5]==1,"correction did not immediately preview the alternative without mutating authoritative state");
        gate.SetResult(false);await declined;
        Verify(board.DropPreview is null&&board.State.Points[5]==1,"rejected correction did not restore the confirmed position");
        board.MoveCorrection=null;

        var terminal=new GameState{WhiteOff=14,Die1=3,Die2=1,RemainingDice=[3,1]};
        terminal.Points[1]=1;terminal.Points[24]=-15;
        Position(terminal);dropIntent=null;gate=new(TaskCreationOptions.RunContinuationsAsynchronously);
        Verify(board.BeginCheckerGesture(1,PointCenter(1)),"bear-off drop did not start");
        // Releasing at OffLeftX on OffBottom lies in the outer 13%, which Hit reports as Move.Off.
        var acknowledgedDrop=board.CompleteCheckerGesture(BoardControl.At(image,board.Layout.OffLeftX,board.Layout.OffBottom));
        Verify(dropIntent is{IsDrop:true,ReplacesLastMove:false}
            && board.DropPreview is{} finalState && finalState.WhiteOff==15 && finalState.Points[1]==0
            && board.State.WhiteOff==14,"off-tray landing was not previewed immediately");
        // Stands in for a host that accepts by showing the previewed position before the gate
        // opens.
        Position(board.DropPreview!);
        gate.SetResult(true);await acknowledgedDrop;
        Verify(board.DropPreview is null&&board.State.WhiteOff==15,"acknowledged drop did not stay in the off tray");

        board.MoveRequested-=DeclineSubmission;
        Position(RegressionOpening());submitted.Clear();gate=new(TaskCreationOptions.RunContinuationsAsynchronously);
        board.MoveRequested+=GateSubmission;
        Verify(board.BeginCheckerGesture(8,PointCenter(8)),"ordinary drop did not start");
        var ordinary=board.CompleteCheckerGesture(PointCenter(5));
        Verify(board.DropPreview?.Points[5]==1 && board.State.Points[5]==0,"ordinary drop did not land while awaiting confirmation");
        Verify(board.BeginCheckerGesture(5,PointCenter(5)),"tap on a checker already displayed at its landing was lost");
        await board.CompleteCheckerGesture(PointCenter(5));
        gate.SetResult(true);await ordinary;
        // The tap made on the landing resolves after the first move is confirmed, so only the die
        // of 1 remains.
        Verify(submitted.Count==2 && submitted[1].Moves.Single()==new Move(5,4,1,false),"tap on the drop landing did not use the remaining die");

        board.MoveRequested-=GateSubmission;
        Position(RegressionOpening());gate=new(TaskCreationOptions.RunContinuationsAsynchronously);
        dropIntent=null;
        board.MoveRequested+=DeclineSubmission;
        Verify(board.BeginCheckerGesture(8,PointCenter(8)),"outside drop did not start");
        // This release lies outside the board, so Hit returns −1 and nothing is sent.
        await board.CompleteCheckerGesture(new Point(-30,-30));
        Verify(dropIntent is null&&board.DropPreview is null,"outside drop submitted a move");
        Verify(board.BeginCheckerGesture(8,PointCenter(8)),"compound drop did not start");
        var compound=board.CompleteCheckerGesture(PointCenter(4));
        Verify(dropIntent?.Moves.Count==2&&board.DropPreview?.Points[4]==1,"two-die drop did not land at its final point");
        gate.SetResult(false);await compound;
        // Ends the test here; the local functions below are only the gated handlers.
        return;

        // Marks the board busy and holds only the first submission on the gate; accepted moves are
        // applied to a copy of State and the legal moves are recomputed.
        async Task<bool> GateSubmission(CheckerMoveIntent intent)
        {
            submitted.Add(intent);board.IsBusy=true;
            bool ok=submitted.Count==1?await gate.Task:true;
            if(ok)
            {
                var next=board.State.Clone();
                BackgammonRules.Apply(next,intent.Moves.Single());
                Position(next);
            }
            board.IsBusy=false;return ok;
        }
        // Records the intent and answers with whatever the gate is later completed with.
        Task<bool> DeclineSubmission(CheckerMoveIntent intent)
        {
            dropIntent=intent;
            return gate.Task;
        }
    }
    /// <summary>
    /// Leaving the control clears hover and pressed looks, so no button stays highlighted.
    /// </summary>
    private void Exited(object? sender,PointerEventArgs e)
    {
        cubeHovered=false;
        hoveredBoardAction=pressedBoardAction=null;
        InvalidateVisual();
    }
    /// <summary>
    /// Opening position with a 3-1 already rolled and both dice unused.
    /// </summary>
    internal static GameState RegressionOpening()
    {
        var state=GameState.Opening();
        state.Die1=3;state.Die2=1;
        state.RemainingDice=[3,1];
        return state;
    }
    /// <summary>
    /// Every failure message starts with the same prefix, so test output is easy to search.
    /// </summary>
    internal static void Verify(bool condition,string message)
    {if(!condition)throw new InvalidOperationException("Checker input regression: "+message);}

    /// <summary>
    /// Every value is a fraction of the fitted board rect: x values of its width, y values of its
    /// height, and sizes such as radii of its width. It is a mutable class, so == compares
    /// references.
    /// </summary>
    public sealed class LayoutSettings
    {
        public double CheckerRadius{get;set;} public double TopBase{get;set;} public double BottomBase{get;set;} public double StackStep{get;set;} public double OverflowTravel{get;set;}
        public double PointLayer2Offset{get;set;} public double PointLayer3Offset{get;set;}
        public double BarX{get;set;} public double BarTop{get;set;} public double BarBottom{get;set;} public double BarStep{get;set;} public double BarRadius{get;set;} public double BarLayer2Offset{get;set;} public double BarLayer3Offset{get;set;}
        public double OffLeftX{get;set;} public double OffRightX{get;set;} public double OffTop{get;set;} public double OffBottom{get;set;} public double OffStep{get;set;} public double OffWidth{get;set;} public double OffHeight{get;set;}
        public double DiceX{get;set;} public double DiceY1{get;set;} public double DiceY2{get;set;} public double DiceSize{get;set;}
        public double NumberTopY{get;set;} public double NumberBottomY{get;set;} public double PointNumberSize{get;set;}
        /// <summary>
        /// The arrays start empty; LoadLayout and ImportLayout accept a file only if PointXs has 12
        /// entries.
        /// </summary>
        public double[] PointXs{get;set;}=Array.Empty<double>();
        public double[] NumberTopXs{get;set;}=Array.Empty<double>();
        public double[] NumberBottomXs{get;set;}=Array.Empty<double>();
        /// <summary>
        /// Fills fields absent from older files; a stored zero counts as absent and is replaced
        /// too.
        /// </summary>
        public void ApplyMissingLayerDefaults()
        {
            if(PointLayer2Offset==0)PointLayer2Offset=.01;
            if(PointLayer3Offset==0)PointLayer3Offset=.02;
            if(BarLayer2Offset==0)BarLayer2Offset=.013;
            if(BarLayer3Offset==0)BarLayer3Offset=-.013;
            // Number positions copy the point x values when the file lacks a full set of 12.
            if(NumberTopXs.Length!=12)NumberTopXs=(double[])PointXs.Clone();
            if(NumberBottomXs.Length!=12)NumberBottomXs=(double[])PointXs.Clone();
            if(NumberTopY==0)NumberTopY=.095;
            if(NumberBottomY==0)NumberBottomY=.905;
            if(PointNumberSize==0)PointNumberSize=.01;
        }
        /// <summary>
        /// Mutates the input and returns it, unless it matches one of the replaced layouts, in
        /// which case a fresh Default is returned.
        /// </summary>
        public static LayoutSettings Normalize(LayoutSettings value)
        {
            value.ApplyMissingLayerDefaults();
            return value.IsKnownIncorrectDefault()?Default():value;
        }
        /// <summary>
        /// Matches two fixed layouts: PointXs must be equal exactly, the scalars within 1e-7, so
        /// any user edit to a point x stops the match.
        /// </summary>
        private bool IsKnownIncorrectDefault()
        {
            double[] genericQa=[.157,.218,.279,.34,.402,.463,.563,.624,.685,.746,.807,.868];
            double[] incorrectLocal=[.16202712348322626,.21413276231263384,.2669521770164168,.32119914346895073,.37544610992148464,.43254817987152033,.5738758029978587,.6266952177016417,.6809421841541756,.7337615988579587,.7872947894361171,.8451106352605282];
            return PointXs.AsSpan().SequenceEqual(genericQa)&&Near(CheckerRadius,.0275)&&Near(TopBase,.155)&&Near(BottomBase,.807)&&Near(StackStep,.068)&&Near(BarTop,.38)&&Near(BarBottom,.62)&&Near(OffTop,.16)&&Near(OffBottom,.84)&&Near(NumberTopY,.095)&&Near(NumberBottomY,.905)
                || PointXs.AsSpan().SequenceEqual(incorrectLocal)&&Near(CheckerRadius,.0245)&&Near(TopBase,.13169164882226977)&&Near(BottomBase,.8704496788008566)&&Near(StackStep,.0690578158458244)&&Near(BarTop,.34261241970021417)&&Near(BarBottom,.6488222698072805)&&Near(OffTop,.08886509635974302)&&Near(OffBottom,.9111349036402568)&&Near(NumberTopY,.06638115631691646)&&Near(NumberBottomY,.9411134903640258);
        }
        private static bool Near(double first,double second)=>Math.Abs(first-second)<1e-7;
        /// <summary>
        /// Each call deserializes a new instance from the embedded resource, without normalizing
        /// it; a missing resource or null JSON throws InvalidDataException.
        /// </summary>
        public static LayoutSettings Default()
        {
            using var stream=typeof(LayoutSettings).Assembly.GetManifestResourceStream("Evvilio.Client.Assets.layout.json")??throw new InvalidDataException("Default board layout is missing.");
            return JsonSerializer.Deserialize<LayoutSettings>(stream)??throw new InvalidDataException("Default board layout is invalid.");
        }
    }
}
