/*
 * Turns raw touchscreen contacts into game input once per frame. Read assigns each new finger a
 * role, then derives a stick vector, a look delta, pressed and held action flags and menu taps
 * from all current fingers. A role lasts until its finger lifts, and the stick and the camera each
 * belong to at most one finger. Callers read Move, Look, Pressed, Held and TakeTap after Read.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorbeDor.Workshop
{
internal sealed partial class WorkshopTouchControls
{
readonly Dictionary<int,Finger> fingers=new(10);readonly List<int> ended=new(10);readonly HashSet<int> down=new();readonly List<Vector2> taps=new(4);
int stick=-1,look=-1;bool wasPlaying,sprint;Vector2 stickOrigin;float previousWidth,previousHeight;TouchAction pressed,held;
internal Vector2 Move{get;private set;}internal Vector2 Look{get;private set;}internal bool Sprint=>sprint;
internal bool Pressed(TouchAction action)=>(pressed&action)!=0;internal bool Held(TouchAction action)=>(held&action)!=0;

/// <summary>
/// Removes the matched tap, so one tap triggers only one caller.
/// </summary>
internal bool TakeTap(Rect bounds){for(int i=0;i<taps.Count;i++){if(!bounds.Contains(taps[i]))continue;taps.RemoveAt(i);return true;}return false;}

internal static Rect Safe(float scale)
{
Rect safe=Screen.safeArea;
// Screen.safeArea has a bottom-left origin; this flips it to top-left and divides by scale.
return new Rect(safe.xMin/scale,(Screen.height-safe.yMax)/scale,safe.width/scale,safe.height/scale);
}
internal static Vector2 Center(Rect area)=>new(area.xMin+106,area.yMax-104);
internal readonly struct Button
{
internal readonly TouchAction Action;internal readonly Rect Bounds;internal readonly string Icon;internal readonly bool Highlight;
internal Button(TouchAction action,Rect bounds,string icon,bool highlight=false){Action=action;Bounds=bounds;Icon=icon;Highlight=highlight;}
}
enum Role{Ignored,Menu,Stick,Camera,Button}
struct Finger{internal Role Role;internal TouchAction Action;internal Vector2 Start,Last;}

internal void Read(Touchscreen screen,float scale,Rect area,bool playing,List<Button> buttons)
{
Look=Vector2.zero;pressed=held=TouchAction.None;taps.Clear();down.Clear();
// A mode or size change marks every tracked finger Ignored rather than removing it. A finger held
// through the change then does nothing until it lifts.
if(screen==null||wasPlaying!=playing||previousWidth!=area.width||previousHeight!=area.height)
{
stick=look=-1;Move=Vector2.zero;sprint=false;foreach(int id in fingers.Keys)ended.Add(id);foreach(int id in ended)fingers[id]=new Finger{Role=Role.Ignored};ended.Clear();
}
wasPlaying=playing;previousWidth=area.width;previousHeight=area.height;
if(screen!=null)
foreach(var control in screen.touches)
{
// Flips y to a top-left origin to match the buttons and the area.
int id=control.touchId.ReadValue();Vector2 pixel=control.position.ReadValue();Vector2 point=new(pixel.x,Screen.height-pixel.y);point/=scale;
// A tap counts only for an uncanceled Menu finger lifted within 18 units of where it landed (324
// is 18 squared).
if(!control.press.isPressed)
{if(control.press.wasReleasedThisFrame&&fingers.TryGetValue(id,out Finger lifted)&&lifted.Role==Role.Menu&&control.phase.ReadValue()!=UnityEngine.InputSystem.TouchPhase.Canceled&&(point-lifted.Start).sqrMagnitude<324f)taps.Add(point);continue;}
down.Add(id);
if(!fingers.TryGetValue(id,out Finger current))
{
// An action enters pressed only on its finger's first frame, and each new sprint touch toggles
// sprint.
current=Capture(id,point,area,playing,buttons);pressed|=current.Action;if(current.Action==TouchAction.Sprint)sprint=!sprint;
}
if(current.Role==Role.Stick)
{
// The offset is divided by a 56-unit radius with up positive, clamped to 1, then remapped past a
// .11 dead zone. An offset of 28 units to the right gives .5, which becomes about .44.
Vector2 raw=point-stickOrigin;Vector2 vector=Vector2.ClampMagnitude(new Vector2(raw.x,-raw.y)*(1/56f),1);float distance=vector.magnitude;Move=vector.normalized*Mathf.InverseLerp(.11f,1,distance);
}
else if(current.Role==Role.Camera||current.Role==Role.Button&&(current.Action==TouchAction.Fire||current.Action==TouchAction.Aim))
{
Vector2 delta=point-current.Last;
// The largest single delta wins rather than a sum of deltas.
if(delta.sqrMagnitude>Look.sqrMagnitude)Look=delta;
}
held|=current.Action;current.Last=point;fingers[id]=current;
}
// Fingers absent this frame are dropped and free the stick or camera slot.
foreach(int id in fingers.Keys)if(!down.Contains(id))ended.Add(id);
foreach(int id in ended)
{
fingers.Remove(id);if(stick==id){stick=-1;Move=Vector2.zero;}if(look==id)look=-1;
}
ended.Clear();
}
internal Vector2 Origin(Rect area)=>stick<0?Center(area):stickOrigin;
/// <summary>
/// A finger on a button presses its action. Otherwise, in play, the first finger on the left half drives the stick from where it lands and the first on the right half looks; out of play every finger is a menu tap.
/// </summary>
Finger Capture(int id,Vector2 point,Rect area,bool playing,List<Button> buttons)
{
foreach(Button button in buttons)if(button.Bounds.Contains(point))return new Finger{Role=Role.Button,Action=button.Action,Start=point,Last=point};
// Buttons win in list order, and a second finger on an already taken half is Ignored.
Role role=!playing?Role.Menu:point.x<area.center.x?stick<0?Role.Stick:Role.Ignored:look<0?Role.Camera:Role.Ignored;
if(role==Role.Stick){stick=id;stickOrigin=point;}else if(role==Role.Camera)look=id;
return new Finger{Role=role,Start=point,Last=point};
}
}
}
