/*
 * Draws one icon centred in a caller-given rectangle, choosing among three sources in a fixed
 * order: a glyph from the loaded icon font, then SVG path data filled as a shape, then strokes
 * hand-coded in the switch. The font and path-data sources size the icon from the shorter side of
 * the rectangle. For the last two sources, a square of that side is centred in the rectangle and
 * every unit coordinate is mapped into it. Parsed path data is cached per glyph in a dictionary
 * shared by all callers and guarded by a lock. A glyph found in none of the sources draws nothing.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Text.RegularExpressions; using SkiaSharp;
namespace Ixrito;
/// Draws glyph icons. If the icon font is available, the glyph comes from it;
/// otherwise each glyph falls back to vector path data or to hand-built
/// vector strokes in a unit square. Every drawn icon is centred in the square,
/// like a normal font.
public static class IconRenderer {
  /// <summary>
  /// Holds parsed path data per glyph. DrawFluent fills it lazily under a lock, and no code here
  /// removes entries. An empty path stored after a failed parse is also kept, so bad data is parsed
  /// only once and then stays blank. The dictionary owns these paths for the process lifetime.
  /// </summary>
  static readonly Dictionary<IconGlyph,SKPath> ParsedFluent=new Dictionary<IconGlyph,SKPath>();
  /// <summary>
  /// strokeWidth is used only by the hand-drawn strokes, including the pixel radii of a few dots.
  /// The font glyph and the filled path data ignore it.
  /// </summary>
  public static void Draw(SKCanvas canvas,IconGlyph glyph,SKRect rect,SKColor color,float strokeWidth=1.6f){
    // A None glyph or an empty or inverted rectangle draws nothing. The check also guards the size
    // arithmetic below against zero or negative sizes.
    if(glyph==IconGlyph.None||rect.Width<=0||rect.Height<=0)return;
    SKTypeface? face=IconFont.Typeface;
    // Both a loaded typeface and a map entry are required. If either is missing, control falls
    // through to the vector sources. entry.Item1 holds a Unicode code point.
    if(face!=null&&IconFont.Map.TryGetValue(glyph,out var entry)){
      // The shorter side keeps the glyph inside the rectangle. For example, a 32×24 rectangle
      // gives a font size of 24.
      float fontSize=Math.Min(rect.Width,rect.Height);
      using var font=Theme.Current.Typography.IconFont(face,fontSize);
      using var glyphPaint=new SKPaint { Color=color,IsAntialias=true };
      // ConvertFromUtf32 returns a surrogate pair for code points above U+FFFF. It throws for
      // values outside the Unicode range or inside the surrogate range.
      string s=char.ConvertFromUtf32(entry.Item1);
      // The ink bounds are measured relative to the text origin on the baseline, so their Y values
      // above the baseline are negative.
      font.MeasureText(s,out SKRect ink);
      // Subtracting the ink midpoint centres the visible shape rather than the advance box. For
      // example, with rect (0,0,24,24) and ink (2,-20,22,0), the origin is (12-12, 12+10) =
      // (0,22), so the ink spans x 2..22 and y 2..22.
      canvas.DrawText(s,rect.MidX-ink.MidX,rect.MidY-ink.MidY,font,glyphPaint);
      return;
    }
    // The vector fallbacks draw in a centred square. For example, a 40×24 rectangle at the origin
    // gives size 24, left 8 and top 0, leaving an 8-pixel margin on each side.
    float size=Math.Min(rect.Width,rect.Height);
    float left=rect.MidX-size/2,top=rect.MidY-size/2;
    // This single paint is shared by every local helper below. Dot and FillRect switch it to fill
    // and back, so each stroke drawn after them still sees stroke style. Round caps keep the joins
    // of separate Line calls looking continuous.
    using var paint=new SKPaint { Color=color,IsAntialias=true,Style=SKPaintStyle.Stroke,StrokeWidth=strokeWidth,StrokeCap=SKStrokeCap.Round,StrokeJoin=SKStrokeJoin.Round };
    // Maps unit-square coordinates to canvas pixels. With left 8, top 0 and size 24, P(0.5,0.25)
    // gives (20,6).
    SKPoint P(float x,float y)=>new(left+x*size,top+y*size);
    void Line(float x1,float y1,float x2,float y2)=>canvas.DrawLine(P(x1,y1),P(x2,y2),paint);
    // The radius is a fraction of the square's side. For example, 0.36 at size 24 gives 8.64
    // pixels.
    void Circle(float cx,float cy,float r)=>canvas.DrawCircle(P(cx,cy),r*size,paint);
    SKRect R(float x1,float y1,float x2,float y2)=>new(P(x1,y1).X,P(x1,y1).Y,P(x2,y2).X,P(x2,y2).Y);
    // Draws four separate round-capped lines rather than one rectangle primitive, so its corners
    // match the other hand-drawn outlines.
    void Rect(float x1,float y1,float x2,float y2){
      Line(x1,y1,x2,y1);Line(x2,y1,x2,y2);
      Line(x2,y2,x1,y2);Line(x1,y2,x1,y1);
    }
    // The radius is scaled by size like the coordinates. When it exceeds half a side, Skia shrinks
    // the radii to fit, which yields a fully rounded pill.
    void RoundRect(float x1,float y1,float x2,float y2,float radius)
      =>canvas.DrawRoundRect(R(x1,y1,x2,y2),radius*size,radius*size,paint);
    void Oval(float x1,float y1,float x2,float y2)=>canvas.DrawOval(R(x1,y1,x2,y2),paint);
    // Angles are in degrees, with 0 pointing right and positive sweeps turning clockwise on the
    // y-down canvas. The temporary path is disposed after each call.
    void ArcSeg(float x1,float y1,float x2,float y2,float start,float sweep)
      { using var path=new SKPath(); path.AddArc(R(x1,y1,x2,y2),start,sweep); canvas.DrawPath(path,paint); }
    // Switching back to stroke after the fill is what keeps later strokes in the same case from
    // being filled.
    void Dot(float cx,float cy,float r){
      paint.Style=SKPaintStyle.Fill;
      canvas.DrawCircle(P(cx,cy),r*size,paint);
      paint.Style=SKPaintStyle.Stroke;
    }
    void FillRect(float x1,float y1,float x2,float y2,float radius){
      paint.Style=SKPaintStyle.Fill;
      canvas.DrawRoundRect(R(x1,y1,x2,y2),radius*size,radius*size,paint);
      paint.Style=SKPaintStyle.Stroke;
    }
    // Path data is checked before the hand-built switch. A glyph with entries in both is therefore
    // drawn from the path data, and its case below is not reached.
    if(FluentIconData.Paths.ContainsKey(glyph)){
      DrawFluent(canvas,glyph,left,top,size,color);
      return;
    }
    // A glyph with no case here falls out of the switch having drawn nothing.
    switch(glyph){
      case IconGlyph.Send:
        Line(0.14f,0.2f,0.86f,0.5f);Line(0.86f,0.5f,0.14f,0.8f);
        Line(0.14f,0.8f,0.3f,0.5f);Line(0.3f,0.5f,0.14f,0.2f);break;
      case IconGlyph.App:
        Line(0.16f,0.24f,0.84f,0.24f);Line(0.16f,0.24f,0.16f,0.78f);
        Line(0.84f,0.24f,0.84f,0.78f);Line(0.16f,0.78f,0.84f,0.78f);
        Line(0.16f,0.4f,0.84f,0.4f);break;
      case IconGlyph.Component:
        Line(0.18f,0.45f,0.38f,0.45f);Circle(0.5f,0.42f,0.11f);
        Line(0.62f,0.45f,0.82f,0.45f);Line(0.18f,0.45f,0.18f,0.82f);
        Line(0.82f,0.45f,0.82f,0.82f);Line(0.18f,0.82f,0.82f,0.82f);break;
      case IconGlyph.Image:
        Line(0.16f,0.22f,0.84f,0.22f);Line(0.16f,0.22f,0.16f,0.78f);
        Line(0.84f,0.22f,0.84f,0.78f);Line(0.16f,0.78f,0.84f,0.78f);
        Circle(0.36f,0.38f,0.06f);Line(0.16f,0.78f,0.4f,0.5f);
        Line(0.4f,0.5f,0.58f,0.66f);Line(0.58f,0.66f,0.84f,0.4f);break;
      case IconGlyph.Variable:
        Circle(0.5f,0.5f,0.36f);
        Line(0.4f,0.4f,0.6f,0.6f);Line(0.6f,0.4f,0.4f,0.6f);break;
      case IconGlyph.Toolbox:
        Line(0.16f,0.4f,0.84f,0.4f);Line(0.16f,0.4f,0.16f,0.8f);
        Line(0.84f,0.4f,0.84f,0.8f);Line(0.16f,0.8f,0.84f,0.8f);
        Line(0.38f,0.4f,0.38f,0.26f);Line(0.38f,0.26f,0.62f,0.26f);
        Line(0.62f,0.26f,0.62f,0.4f);Line(0.16f,0.58f,0.84f,0.58f);break;
      // The inner dot is filled while the ring stays stroked, through Dot's temporary style
      // switch.
      case IconGlyph.RadioChecked: Circle(0.5f,0.5f,0.3f);Dot(0.5f,0.5f,0.15f);break;
      case IconGlyph.RadioUnchecked: Circle(0.5f,0.5f,0.3f);break;
      case IconGlyph.Circle: Dot(0.5f,0.5f,0.28f);break;
      case IconGlyph.Mic:
        RoundRect(0.38f,0.12f,0.62f,0.56f,0.12f);
        ArcSeg(0.24f,0.28f,0.76f,0.74f,0,180);
        Line(0.5f,0.74f,0.5f,0.88f);Line(0.36f,0.88f,0.64f,0.88f);break;
      case IconGlyph.Check:
        Line(0.2f,0.55f,0.42f,0.75f);Line(0.42f,0.75f,0.8f,0.3f);break;
      case IconGlyph.Close:
        Line(0.27f,0.27f,0.73f,0.73f);Line(0.73f,0.27f,0.27f,0.73f);break;
      case IconGlyph.ChevronUp:
        Line(0.25f,0.6f,0.5f,0.35f);Line(0.5f,0.35f,0.75f,0.6f);break;
      case IconGlyph.ChevronDown:
        Line(0.25f,0.4f,0.5f,0.65f);Line(0.5f,0.65f,0.75f,0.4f);break;
      case IconGlyph.ChevronLeft:
        Line(0.6f,0.25f,0.35f,0.5f);Line(0.35f,0.5f,0.6f,0.75f);break;
      case IconGlyph.ChevronRight:
        Line(0.4f,0.25f,0.65f,0.5f);Line(0.65f,0.5f,0.4f,0.75f);break;
      case IconGlyph.Search:
        Circle(0.43f,0.43f,0.23f);Line(0.62f,0.62f,0.8f,0.8f);break;
      case IconGlyph.Plus:
        Line(0.5f,0.22f,0.5f,0.78f);Line(0.22f,0.5f,0.78f,0.5f);break;
      case IconGlyph.Minus:
        Line(0.22f,0.5f,0.78f,0.5f);break;
      case IconGlyph.Info:
        Circle(0.5f,0.5f,0.36f);Line(0.5f,0.45f,0.5f,0.68f);
        // The dot radius scales with strokeWidth in pixels, not with size, so it stays in
        // proportion to the line thickness. FillPaint leaves the shared paint in fill mode, which
        // has no effect because break follows.
        canvas.DrawCircle(P(0.5f,0.32f),strokeWidth*0.7f,FillPaint(paint));break;
      case IconGlyph.Warning:
        Line(0.5f,0.14f,0.9f,0.82f);Line(0.9f,0.82f,0.1f,0.82f);Line(0.1f,0.82f,0.5f,0.14f);
        Line(0.5f,0.4f,0.5f,0.6f);
        canvas.DrawCircle(P(0.5f,0.72f),strokeWidth*0.7f,FillPaint(paint));break;
      case IconGlyph.Error:
        Circle(0.5f,0.5f,0.36f);Line(0.5f,0.3f,0.5f,0.56f);
        canvas.DrawCircle(P(0.5f,0.68f),strokeWidth*0.7f,FillPaint(paint));break;
      case IconGlyph.Settings:
        Circle(0.5f,0.5f,0.16f);
        // Eight spokes are spaced π/4 apart from radius 0.27 to 0.38. For example, i=2 gives a=π/2
        // and a spoke from (0.5,0.77) to (0.5,0.88).
        for(int i=0;i<8;i++){float a=i*MathF.PI/4;
          Line(0.5f+MathF.Cos(a)*0.27f,0.5f+MathF.Sin(a)*0.27f,
               0.5f+MathF.Cos(a)*0.38f,0.5f+MathF.Sin(a)*0.38f);}break;
      case IconGlyph.Menu:
        Line(0.2f,0.3f,0.8f,0.3f);Line(0.2f,0.5f,0.8f,0.5f);Line(0.2f,0.7f,0.8f,0.7f);break;
      case IconGlyph.Star:{
        var pts=new SKPoint[10];
        // Even indices are outer points at radius 0.4 and odd ones are inner at 0.17, starting
        // straight up and stepping 36°. For example, i=0 gives (0.5,0.12), and i=1 at -54° gives
        // about (0.6,0.38).
        for(int i=0;i<10;i++){float rr=i%2==0?0.4f:0.17f;float a=-MathF.PI/2+i*MathF.PI/5;
          pts[i]=P(0.5f+MathF.Cos(a)*rr,0.52f+MathF.Sin(a)*rr);}
        // The (i+1)%10 index makes the last edge join point 9 back to point 0, closing the
        // outline.
        for(int i=0;i<10;i++)canvas.DrawLine(pts[i],pts[(i+1)%10],paint);break;}
      case IconGlyph.Person:
        Circle(0.5f,0.34f,0.16f);
        // The oval runs from y 0.58 to 1.16, past the square. Starting at 180° and sweeping 180°
        // draws only its upper half, which stays between 0.58 and 0.87. Passing false draws no
        // lines to the centre.
        canvas.DrawArc(new SKRect(P(0.18f,0.58f).X,P(0.18f,0.58f).Y,P(0.82f,1.16f).X,P(0.82f,1.16f).Y),180,180,false,paint);break;
      case IconGlyph.Calendar:
        // The corner radius of 2 is in pixels, not a fraction of size, so it does not grow with
        // the icon.
        canvas.DrawRoundRect(new SKRect(P(0.18f,0.24f).X,P(0.18f,0.24f).Y,P(0.82f,0.84f).X,P(0.82f,0.84f).Y),2,2,paint);
        Line(0.18f,0.42f,0.82f,0.42f);Line(0.35f,0.15f,0.35f,0.3f);Line(0.65f,0.15f,0.65f,0.3f);break;
      case IconGlyph.Trash:
        Line(0.22f,0.3f,0.78f,0.3f);Line(0.4f,0.3f,0.4f,0.2f);Line(0.4f,0.2f,0.6f,0.2f);
        Line(0.6f,0.2f,0.6f,0.3f);Line(0.3f,0.3f,0.34f,0.82f);Line(0.34f,0.82f,0.66f,0.82f);
        Line(0.66f,0.82f,0.7f,0.3f);break;
      case IconGlyph.Filter:   // funnel
        Line(0.15f,0.22f,0.85f,0.22f);Line(0.15f,0.22f,0.44f,0.52f);
        Line(0.85f,0.22f,0.56f,0.52f);Line(0.44f,0.52f,0.44f,0.78f);
        Line(0.56f,0.52f,0.56f,0.72f);Line(0.44f,0.78f,0.56f,0.72f);break;
      case IconGlyph.Columns:
        Line(0.28f,0.2f,0.28f,0.8f);Line(0.5f,0.2f,0.5f,0.8f);Line(0.72f,0.2f,0.72f,0.8f);break;
      case IconGlyph.Save:     // floppy
        Line(0.2f,0.2f,0.64f,0.2f);Line(0.64f,0.2f,0.8f,0.36f);Line(0.8f,0.36f,0.8f,0.8f);
        Line(0.8f,0.8f,0.2f,0.8f);Line(0.2f,0.8f,0.2f,0.2f);
        Line(0.34f,0.2f,0.34f,0.4f);Line(0.34f,0.4f,0.58f,0.4f);Line(0.58f,0.4f,0.58f,0.2f);
        Line(0.32f,0.8f,0.32f,0.58f);Line(0.32f,0.58f,0.68f,0.58f);Line(0.68f,0.58f,0.68f,0.8f);
        break;
      case IconGlyph.FolderOpen:
        Line(0.14f,0.72f,0.14f,0.3f);Line(0.14f,0.3f,0.4f,0.3f);Line(0.4f,0.3f,0.48f,0.42f);
        Line(0.48f,0.42f,0.78f,0.42f);Line(0.78f,0.42f,0.78f,0.5f);
        Line(0.14f,0.72f,0.26f,0.5f);Line(0.26f,0.5f,0.9f,0.5f);Line(0.9f,0.5f,0.78f,0.72f);
        Line(0.78f,0.72f,0.14f,0.72f);break;
      case IconGlyph.Undo:     // arc with left arrowhead
        // The upper half-circle ends at (0.22,0.54) and (0.78,0.54). The arrowhead lines start at
        // the left end and the straight tail drops from the right end. Redo mirrors this layout.
        canvas.DrawArc(new SKRect(P(0.22f,0.26f).X,P(0.22f,0.26f).Y,P(0.78f,0.82f).X,P(0.78f,0.82f).Y),180,180,false,paint);
        Line(0.22f,0.54f,0.12f,0.42f);Line(0.22f,0.54f,0.36f,0.48f);
        Line(0.78f,0.54f,0.78f,0.78f);break;
      case IconGlyph.Redo:
        canvas.DrawArc(new SKRect(P(0.22f,0.26f).X,P(0.22f,0.26f).Y,P(0.78f,0.82f).X,P(0.78f,0.82f).Y),180,180,false,paint);
        Line(0.78f,0.54f,0.88f,0.42f);Line(0.78f,0.54f,0.64f,0.48f);
        Line(0.22f,0.54f,0.22f,0.78f);break;
      case IconGlyph.More:     // three dots
        // Fill is set without being restored, which only affects this case since break follows.
        // The dot radii scale with strokeWidth rather than size.
        paint.Style=SKPaintStyle.Fill;
        canvas.DrawCircle(P(0.22f,0.5f),strokeWidth*0.85f,paint);
        canvas.DrawCircle(P(0.5f,0.5f),strokeWidth*0.85f,paint);
        canvas.DrawCircle(P(0.78f,0.5f),strokeWidth*0.85f,paint);break;
      case IconGlyph.Eye:
        canvas.DrawOval(new SKRect(P(0.12f,0.3f).X,P(0.12f,0.3f).Y,P(0.88f,0.7f).X,P(0.88f,0.7f).Y),paint);
        Circle(0.5f,0.5f,0.1f);break;
      case IconGlyph.Copy:     // two overlapping squares
        canvas.DrawRoundRect(new SKRect(P(0.32f,0.32f).X,P(0.32f,0.32f).Y,P(0.82f,0.82f).X,P(0.82f,0.82f).Y),2,2,paint);
        Line(0.22f,0.62f,0.18f,0.62f);
        canvas.DrawArc(new SKRect(P(0.18f,0.18f).X,P(0.18f,0.18f).Y,P(0.68f,0.68f).X,P(0.68f,0.68f).Y),180,90,false,paint);
        Line(0.43f,0.18f,0.68f,0.18f);Line(0.18f,0.43f,0.18f,0.68f);break;
      case IconGlyph.ArrowDown:
        Line(0.5f,0.23f,0.5f,0.73f);Line(0.5f,0.74f,0.31f,0.55f);Line(0.5f,0.74f,0.69f,0.55f);break;
      case IconGlyph.ArrowUp:
        Line(0.5f,0.77f,0.5f,0.27f);Line(0.5f,0.26f,0.31f,0.45f);Line(0.5f,0.26f,0.69f,0.45f);break;
      case IconGlyph.Upload:
        Line(0.28f,0.24f,0.72f,0.24f);Line(0.5f,0.78f,0.5f,0.36f);
        Line(0.5f,0.35f,0.33f,0.52f);Line(0.5f,0.35f,0.67f,0.52f);
        break;
      case IconGlyph.Branch:
        Line(0.5f,0.28f,0.5f,0.5f);Line(0.5f,0.5f,0.3f,0.72f);Line(0.5f,0.5f,0.7f,0.72f);
        Circle(0.5f,0.24f,0.06f);Circle(0.3f,0.76f,0.06f);Circle(0.7f,0.76f,0.06f);break;
      case IconGlyph.History:
        Circle(0.5f,0.5f,0.32f);Line(0.5f,0.5f,0.5f,0.31f);Line(0.5f,0.5f,0.64f,0.56f);break;
      case IconGlyph.Cloud:
        canvas.DrawArc(new SKRect(P(0.24f,0.4f).X,P(0.24f,0.4f).Y,P(0.52f,0.68f).X,P(0.52f,0.68f).Y),90,180,false,paint);
        // A 200° sweep from 180° ends at 20°, just below the right side, so this bump slightly
        // overlaps the one on its left.
        canvas.DrawArc(new SKRect(P(0.44f,0.3f).X,P(0.44f,0.3f).Y,P(0.72f,0.58f).X,P(0.72f,0.58f).Y),180,200,false,paint);
        Line(0.38f,0.68f,0.66f,0.68f);break;
      case IconGlyph.Document:
        Line(0.3f,0.2f,0.6f,0.2f);Line(0.6f,0.2f,0.72f,0.32f);Line(0.72f,0.32f,0.72f,0.8f);
        Line(0.72f,0.8f,0.3f,0.8f);Line(0.3f,0.8f,0.3f,0.2f);
        Line(0.6f,0.2f,0.6f,0.32f);Line(0.6f,0.32f,0.72f,0.32f);
        Line(0.38f,0.5f,0.64f,0.5f);Line(0.38f,0.62f,0.64f,0.62f);break;
      case IconGlyph.Rocket:
        canvas.DrawArc(new SKRect(P(0.567f, 0.207f).X, P(0.567f, 0.207f).Y, P(0.793f, 0.433f).X, P(0.793f, 0.433f).Y), 225, 180, false, paint);
        Line(0.600f, 0.245f, 0.360f, 0.485f); Line(0.755f, 0.405f, 0.515f, 0.640f); Line(0.360f, 0.485f, 0.515f, 0.640f);
        Circle(0.575f, 0.425f, 0.075f);
        Line(0.360f, 0.485f, 0.220f, 0.555f); Line(0.220f, 0.555f, 0.405f, 0.530f);
        Line(0.515f, 0.640f, 0.445f, 0.780f); Line(0.445f, 0.780f, 0.470f, 0.595f);
        Line(0.350f, 0.650f, 0.220f, 0.780f);
        break;
      case IconGlyph.Commit:
        Line(0.12f,0.5f,0.35f,0.5f);Circle(0.5f,0.5f,0.15f);Line(0.65f,0.5f,0.88f,0.5f);break;
      case IconGlyph.ArrowLeft:
        Line(0.78f,0.5f,0.24f,0.5f);Line(0.24f,0.5f,0.45f,0.31f);Line(0.24f,0.5f,0.45f,0.69f);break;
      case IconGlyph.Fetch:
        Line(0.5f,0.22f,0.5f,0.66f);Line(0.5f,0.67f,0.31f,0.48f);Line(0.5f,0.67f,0.69f,0.48f);break;
      case IconGlyph.Pull:
        Line(0.5f,0.18f,0.5f,0.58f);Line(0.5f,0.59f,0.31f,0.40f);Line(0.5f,0.59f,0.69f,0.40f);
        Line(0.28f,0.74f,0.72f,0.74f);break;
      case IconGlyph.Push:
        Line(0.5f,0.66f,0.5f,0.26f);Line(0.5f,0.25f,0.31f,0.44f);Line(0.5f,0.25f,0.69f,0.44f);
        Line(0.28f,0.8f,0.72f,0.8f);break;
      case IconGlyph.Square:
        Line(0.26f,0.26f,0.74f,0.26f);Line(0.74f,0.26f,0.74f,0.74f);
        Line(0.74f,0.74f,0.26f,0.74f);Line(0.26f,0.74f,0.26f,0.26f);break;
      case IconGlyph.AppShell:
        Line(0.18f,0.26f,0.82f,0.26f);Line(0.82f,0.26f,0.82f,0.74f);
        Line(0.82f,0.74f,0.18f,0.74f);Line(0.18f,0.74f,0.18f,0.26f);
        Line(0.38f,0.26f,0.38f,0.74f);break;
      case IconGlyph.CommandBarLayout:
        Line(0.18f,0.26f,0.82f,0.26f);Line(0.82f,0.26f,0.82f,0.74f);
        Line(0.82f,0.74f,0.18f,0.74f);Line(0.18f,0.74f,0.18f,0.26f);
        Line(0.18f,0.4f,0.82f,0.4f);Line(0.5f,0.4f,0.5f,0.74f);break;
      case IconGlyph.SignIn:
        Line(0.2f,0.5f,0.54f,0.5f);Line(0.54f,0.5f,0.42f,0.38f);Line(0.54f,0.5f,0.42f,0.62f);
        Line(0.66f,0.26f,0.8f,0.26f);Line(0.8f,0.26f,0.8f,0.74f);Line(0.8f,0.74f,0.66f,0.74f);break;
      case IconGlyph.Sliders:
        Line(0.2f,0.38f,0.8f,0.38f);Circle(0.62f,0.38f,0.075f);
        Line(0.2f,0.62f,0.8f,0.62f);Circle(0.38f,0.62f,0.075f);break;
      case IconGlyph.Cottage:
        Line(0.16f,0.46f,0.5f,0.2f);Line(0.5f,0.2f,0.84f,0.46f);
        Line(0.26f,0.42f,0.26f,0.8f);Line(0.74f,0.42f,0.74f,0.8f);Line(0.26f,0.8f,0.74f,0.8f);
        Line(0.42f,0.8f,0.42f,0.58f);Line(0.42f,0.58f,0.58f,0.58f);Line(0.58f,0.58f,0.58f,0.8f);break;
      case IconGlyph.Dashboard:
        Line(0.22f,0.22f,0.46f,0.22f);Line(0.46f,0.22f,0.46f,0.46f);Line(0.46f,0.46f,0.22f,0.46f);Line(0.22f,0.46f,0.22f,0.22f);
        Line(0.54f,0.22f,0.78f,0.22f);Line(0.78f,0.22f,0.78f,0.46f);Line(0.78f,0.46f,0.54f,0.46f);Line(0.54f,0.46f,0.54f,0.22f);
        Line(0.22f,0.54f,0.46f,0.54f);Line(0.46f,0.54f,0.46f,0.78f);Line(0.46f,0.78f,0.22f,0.78f);Line(0.22f,0.78f,0.22f,0.54f);
        Line(0.54f,0.54f,0.78f,0.54f);Line(0.78f,0.54f,0.78f,0.78f);Line(0.78f,0.78f,0.54f,0.78f);Line(0.54f,0.78f,0.54f,0.54f);break;
      case IconGlyph.SplitPanes:
        Line(0.18f,0.28f,0.82f,0.28f);Line(0.82f,0.28f,0.82f,0.72f);Line(0.82f,0.72f,0.18f,0.72f);Line(0.18f,0.72f,0.18f,0.28f);
        Line(0.5f,0.28f,0.5f,0.72f);break;
      case IconGlyph.ListDetail:
        Line(0.2f,0.28f,0.2f,0.72f);Line(0.2f,0.36f,0.4f,0.36f);Line(0.2f,0.5f,0.4f,0.5f);Line(0.2f,0.64f,0.4f,0.64f);
        Line(0.5f,0.28f,0.82f,0.28f);Line(0.82f,0.28f,0.82f,0.72f);Line(0.82f,0.72f,0.5f,0.72f);Line(0.5f,0.72f,0.5f,0.28f);break;
      case IconGlyph.StackLayout:
        Rect(0.24f,0.26f,0.76f,0.38f);Rect(0.24f,0.44f,0.76f,0.56f);Rect(0.24f,0.62f,0.76f,0.74f);break;
      case IconGlyph.WrapLayout:
        Rect(0.22f,0.28f,0.38f,0.44f);Rect(0.42f,0.28f,0.58f,0.44f);Rect(0.62f,0.28f,0.78f,0.44f);
        Rect(0.22f,0.52f,0.38f,0.68f);Rect(0.42f,0.52f,0.58f,0.68f);break;
      case IconGlyph.GridLayout:
        Rect(0.22f,0.22f,0.78f,0.78f);Line(0.4133f,0.22f,0.4133f,0.78f);Line(0.5866f,0.22f,0.5866f,0.78f);
        Line(0.22f,0.4133f,0.78f,0.4133f);Line(0.22f,0.5866f,0.78f,0.5866f);break;
      case IconGlyph.Scroll:
        Rect(0.2f,0.24f,0.8f,0.76f);Line(0.66f,0.24f,0.66f,0.76f);FillRect(0.7f,0.3f,0.76f,0.52f,0.5f);break;
      case IconGlyph.Scale:
        Line(0.26f,0.4f,0.26f,0.26f);Line(0.26f,0.26f,0.4f,0.26f);
        Line(0.74f,0.6f,0.74f,0.74f);Line(0.74f,0.74f,0.6f,0.74f);
        Line(0.36f,0.36f,0.64f,0.64f);Line(0.36f,0.36f,0.44f,0.36f);Line(0.36f,0.36f,0.36f,0.44f);
        Line(0.64f,0.64f,0.56f,0.64f);Line(0.64f,0.64f,0.64f,0.56f);break;
      case IconGlyph.Card:
        Rect(0.22f,0.24f,0.78f,0.76f);Line(0.22f,0.48f,0.78f,0.48f);
        Line(0.30f,0.58f,0.70f,0.58f);Line(0.30f,0.66f,0.58f,0.66f);break;
      case IconGlyph.Tabs:
        Rect(0.2f,0.4f,0.8f,0.76f);
        Line(0.24f,0.4f,0.24f,0.28f);Line(0.24f,0.28f,0.44f,0.28f);Line(0.44f,0.28f,0.44f,0.4f);
        Line(0.48f,0.4f,0.48f,0.32f);Line(0.48f,0.32f,0.66f,0.32f);Line(0.66f,0.32f,0.66f,0.4f);break;
      case IconGlyph.Line: Line(0.26f,0.72f,0.74f,0.28f);Dot(0.26f,0.72f,0.055f);Dot(0.74f,0.28f,0.055f);break;
      case IconGlyph.ArrowRight: Line(0.22f,0.5f,0.76f,0.5f);Line(0.76f,0.5f,0.6f,0.36f);Line(0.76f,0.5f,0.6f,0.64f);break;
      case IconGlyph.Ellipse: Oval(0.2f,0.32f,0.8f,0.68f);break;
      // 150°+240° ends at 390°, or 30°, so the 120° gap spans 30..150° and is centred on 90°,
      // straight down.
      case IconGlyph.Arc: ArcSeg(0.24f,0.24f,0.76f,0.76f,150f,240f);break;
      case IconGlyph.Path:
        // A cubic curve runs from (0.26,0.7) to (0.74,0.32). The small squares drawn next sit on
        // those two endpoints.
        using(var path=new SKPath()){path.MoveTo(P(0.26f,0.7f));path.CubicTo(P(0.3f,0.3f),P(0.7f,0.72f),P(0.74f,0.32f));canvas.DrawPath(path,paint);}
        Rect(0.21f,0.65f,0.31f,0.75f);Rect(0.69f,0.27f,0.79f,0.37f);break;
      case IconGlyph.Number:
        Rect(0.2f,0.36f,0.8f,0.64f);Line(0.64f,0.36f,0.64f,0.64f);
        Line(0.69f,0.48f,0.72f,0.44f);Line(0.72f,0.44f,0.75f,0.48f);Line(0.69f,0.54f,0.72f,0.58f);Line(0.72f,0.58f,0.75f,0.54f);break;
      case IconGlyph.Clock:
        Circle(0.5f,0.5f,0.30f);Line(0.5f,0.5f,0.5f,0.32f);Line(0.5f,0.5f,0.64f,0.5f);break;
      case IconGlyph.Palette:
        Circle(0.5f,0.5f,0.30f);Circle(0.42f,0.62f,0.06f);Dot(0.40f,0.38f,0.045f);Dot(0.58f,0.36f,0.045f);Dot(0.66f,0.52f,0.045f);break;
      case IconGlyph.Token:
        Line(0.32f,0.30f,0.72f,0.30f);Line(0.72f,0.30f,0.72f,0.70f);Line(0.72f,0.70f,0.32f,0.70f);
        Line(0.32f,0.70f,0.20f,0.50f);Line(0.20f,0.50f,0.32f,0.30f);Circle(0.36f,0.50f,0.05f);break;
      case IconGlyph.Button:
        RoundRect(0.20f,0.38f,0.80f,0.62f,0.12f);Line(0.40f,0.5f,0.60f,0.5f);break;
      case IconGlyph.SplitButton:
        RoundRect(0.18f,0.38f,0.82f,0.62f,0.10f);Line(0.63f,0.38f,0.63f,0.62f);Line(0.30f,0.50f,0.52f,0.50f);
        Line(0.69f,0.48f,0.725f,0.52f);Line(0.725f,0.52f,0.76f,0.48f);break;
      case IconGlyph.Link:
        Line(0.26f,0.44f,0.26f,0.74f);Line(0.26f,0.74f,0.58f,0.74f);Line(0.58f,0.74f,0.58f,0.54f);
        Line(0.46f,0.54f,0.74f,0.26f);Line(0.74f,0.26f,0.62f,0.26f);Line(0.74f,0.26f,0.74f,0.38f);break;
      case IconGlyph.Radio: Circle(0.50f,0.5f,0.28f);Dot(0.50f,0.5f,0.12f);break;
      // A radius of 0.5 is larger than half the 0.2 height, so Skia shrinks it and both ends come
      // out fully round.
      case IconGlyph.Toggle: RoundRect(0.22f,0.40f,0.78f,0.60f,0.5f);Dot(0.64f,0.5f,0.07f);break;
      // The dividers split 0.18..0.82 into thirds: the width of 0.64 over 3 is about 0.2133,
      // giving x 0.3933 and 0.6067.
      case IconGlyph.Segmented: RoundRect(0.18f,0.40f,0.82f,0.60f,0.10f);Line(0.3933f,0.40f,0.3933f,0.60f);Line(0.6067f,0.40f,0.6067f,0.60f);break;
      case IconGlyph.Text: Line(0.28f,0.32f,0.72f,0.32f);Line(0.5f,0.32f,0.5f,0.70f);break;
      case IconGlyph.Glyph:
        RoundRect(0.22f,0.22f,0.78f,0.78f,0.14f);Line(0.5f,0.34f,0.5f,0.66f);Line(0.36f,0.42f,0.64f,0.58f);Line(0.64f,0.42f,0.36f,0.58f);break;
      case IconGlyph.Badge: Rect(0.24f,0.34f,0.62f,0.72f);Circle(0.66f,0.32f,0.12f);break;
      case IconGlyph.Chip: RoundRect(0.20f,0.40f,0.80f,0.60f,0.5f);Dot(0.33f,0.5f,0.05f);Line(0.64f,0.46f,0.72f,0.54f);Line(0.72f,0.46f,0.64f,0.54f);break;
      case IconGlyph.Progress: RoundRect(0.18f,0.45f,0.82f,0.55f,0.5f);FillRect(0.18f,0.45f,0.54f,0.55f,0.5f);break;
      // Starting at -60° and sweeping 300° ends at 240°, leaving a 60° gap centred straight up at
      // 270°.
      case IconGlyph.Spinner: ArcSeg(0.24f,0.24f,0.76f,0.76f,-60f,300f);break;
      case IconGlyph.Skeleton: FillRect(0.22f,0.30f,0.42f,0.50f,0.12f);FillRect(0.48f,0.32f,0.78f,0.39f,0.5f);FillRect(0.48f,0.43f,0.7f,0.50f,0.5f);FillRect(0.22f,0.58f,0.78f,0.66f,0.5f);break;
      case IconGlyph.List: Line(0.36f,0.32f,0.78f,0.32f);Line(0.36f,0.50f,0.78f,0.50f);Line(0.36f,0.68f,0.78f,0.68f);Dot(0.26f,0.32f,0.035f);Dot(0.26f,0.50f,0.035f);Dot(0.26f,0.68f,0.035f);break;
      case IconGlyph.StatusBar: Rect(0.18f,0.28f,0.82f,0.72f);Line(0.18f,0.61f,0.82f,0.61f);Dot(0.70f,0.665f,0.028f);Dot(0.76f,0.665f,0.028f);break;
      case IconGlyph.Nav: Rect(0.18f,0.26f,0.82f,0.74f);Line(0.40f,0.26f,0.40f,0.74f);Line(0.24f,0.37f,0.35f,0.37f);Line(0.24f,0.50f,0.35f,0.50f);Line(0.24f,0.63f,0.35f,0.63f);break;
      case IconGlyph.AtSign: ArcSeg(0.16f,0.16f,0.84f,0.84f,30,300);Circle(0.47f,0.5f,0.12f);Line(0.59f,0.4f,0.59f,0.62f);break;
      case IconGlyph.Key: Circle(0.34f,0.34f,0.15f);Line(0.44f,0.44f,0.78f,0.78f);Line(0.66f,0.66f,0.74f,0.58f);Line(0.72f,0.72f,0.8f,0.64f);break;
      case IconGlyph.Database: Oval(0.24f,0.16f,0.76f,0.30f);Line(0.24f,0.23f,0.24f,0.7f);Line(0.76f,0.23f,0.76f,0.7f);ArcSeg(0.24f,0.4f,0.76f,0.54f,0,180);ArcSeg(0.24f,0.63f,0.76f,0.77f,0,180);break;
      case IconGlyph.Api: Line(0.34f,0.34f,0.20f,0.50f);Line(0.20f,0.50f,0.34f,0.66f);Line(0.66f,0.34f,0.80f,0.50f);Line(0.80f,0.50f,0.66f,0.66f);Line(0.56f,0.28f,0.44f,0.72f);break;
      case IconGlyph.FolderSpecial: Line(0.18f,0.3f,0.42f,0.3f);Line(0.42f,0.3f,0.47f,0.37f);Line(0.47f,0.37f,0.82f,0.37f);Line(0.82f,0.37f,0.82f,0.72f);Line(0.82f,0.72f,0.18f,0.72f);Line(0.18f,0.72f,0.18f,0.3f);Line(0.5f,0.45f,0.5f,0.63f);Line(0.41f,0.54f,0.59f,0.54f);Line(0.445f,0.485f,0.555f,0.595f);Line(0.555f,0.485f,0.445f,0.595f);break;
      case IconGlyph.ConveyorBelt: Circle(0.27f,0.60f,0.08f);Circle(0.73f,0.60f,0.08f);Line(0.27f,0.52f,0.73f,0.52f);Line(0.27f,0.68f,0.73f,0.68f);RoundRect(0.41f,0.30f,0.59f,0.47f,0.03f);break;
    }
  }
  /// <summary>
  /// Fills cached path data scaled so its source box maps onto the centred square. Each entry pairs
  /// a box side length with SVG path data. The square's top-left is passed in as left and top. The
  /// shape is always filled, with no stroke, so the caller's strokeWidth has no effect here.
  /// </summary>
  static void DrawFluent(SKCanvas canvas, IconGlyph glyph, float left, float top, float size, SKColor color) {
    var (box, data) = FluentIconData.Paths[glyph];
    SKPath? path;
    // Lookup, parse and store all happen under one lock, so concurrent callers neither corrupt the
    // dictionary nor parse the same glyph twice.
    lock (ParsedFluent) {
      if (!ParsedFluent.TryGetValue(glyph, out path)) {
        try {
          // A null result from this parse is also handled: the assignment below replaces it with
          // an empty path.
          path = SKPath.ParseSvgPathData(data);
        } catch (Exception) {
          // Fall back to an empty path so the glyph slot still renders quietly.
          path = new SKPath();
        }
        // The ??= covers a null parse result. The stored path is shared by every later call and
        // owned by the cache, so it must not be disposed here.
        ParsedFluent[glyph] = path ??= new SKPath();
      }
    }
    // The default paint style is fill, which is what the path data relies on.
    using var paint=new SKPaint { Color=color,IsAntialias=true };
    // Save and Restore bracket the transform so the translate and scale do not leak into the
    // caller's later drawing on the same canvas.
    canvas.Save();
    canvas.Translate(left,top);
    // A uniform scale maps the box side onto size. For example, with box 20 and size 32 the scale
    // is 1.6, so path point (10,10) lands at left+16, top+16, the square's centre.
    canvas.Scale(size/box);
    canvas.DrawPath(path,paint);
    canvas.Restore();
  }
  /// <summary>
  /// Returns the same paint it was given, now set to fill. The caller's paint stays in fill mode
  /// until its style is reset.
  /// </summary>
  static SKPaint FillPaint(SKPaint stroke){ stroke.Style=SKPaintStyle.Fill; return stroke; }
}
