/*
 * Drives a character's procedural body and face each frame: left-arm angles, a swing clip with the
 * chest lean kept on top, crouch cloth, blinks and winks, eye gaze and mouth opening. It also
 * counts health against beaver hits and a short hurt window, and links swings with the tea-break
 * and crate-cutting components. Bind must run before Tick, because it stores the bones, rest
 * rotations and property block that Tick uses. AdvanceActions moves the timers forward, and Tick
 * then applies the pose.
 */
using UnityEngine;
namespace TorbeDor.Workshop{public sealed class WorkshopDayiView:MonoBehaviour{static readonly int BaseMapTransform=Shader.PropertyToID("_BaseMap_ST");[SerializeField]GameObject rigModel;[SerializeField]AnimationClip swing;[SerializeField]WorkshopDayiCut crateCut;[SerializeField]WorkshopDayiTea tea;[SerializeField]SkinnedMeshRenderer[] squatCloth;[SerializeField]Transform upperArmLeft,forearmLeft;[SerializeField]SkinnedMeshRenderer leftEyelid,rightEyelid;[SerializeField]SkinnedMeshRenderer[] mouthParts;[SerializeField]Renderer leftEye,rightEye;Transform chest,head;Quaternion chestRest,upperLeftRest,foreLeftRest;float swingTime=-1;bool teaIdle;float blinkTimer=1.6f,blinkAge=-1,winkAge=-1,mouthPreview=-1,speechOpening=-1;int winkSide;bool holdBlink;private float mouthOpening;MaterialPropertyBlock eyeProperties;Vector2 gazeTarget,gazePosition;bool queuedSwing;float leftArmSide,hurtTime;internal int Health{get;private set;}=MaxHealth;internal const int MaxHealth=3;internal bool IsDefeated=>Health==0;internal float HitPose=>IsDefeated?.8f:Mathf.Clamp01(hurtTime/.43f);
/// <summary>
/// A value of -1 means no speech, so Tick builds the mouth from motion instead.
/// </summary>
public void SetMouthOpening(float opening){speechOpening=Mathf.Clamp01(opening);}
public void ClearMouthOpening(){speechOpening=-1;}
/// <summary>
/// Awake adds an Animator to the rig only when the swing clip is not legacy and the rig has none.
/// </summary>
public bool IsSwinging=>swingTime>=0;public bool IsTakingTea=>tea!=null&&tea.TakingBreak;internal WorkshopDayiTea Tea=>tea;internal bool HoldingTeaPosition=>tea!=null&&tea.HoldingPosition;internal float TeaSeat=>tea==null?0:tea.Seat;internal float ReachForStove=>tea==null?0:tea.ReachForStove;public bool IsPouringTea=>tea!=null&&tea.Pouring;public bool IsDrinkingTea=>tea!=null&&tea.Drinking;internal int CratesCut=>crateCut==null?0:crateCut.CratesCut;internal int Crates=>crateCut==null?0:crateCut.Crates;internal WorkshopBeaverTarget Beaver=>crateCut?.Beaver;void Awake(){if(rigModel!=null&&swing!=null&&!swing.legacy&&!rigModel.TryGetComponent(out Animator animator))rigModel.AddComponent<Animator>();}
internal void AllowTea(bool idle){teaIdle=idle;}
internal void RequestTea(){tea?.Request();}
/// <summary>
/// Hits are ignored while defeated or during the 0.43 s hurt window. The third hit drops Health to
/// 0, which cancels any current or queued swing and pins HitPose at 0.8.
/// </summary>
internal bool TakeBeaverHit(){if(IsDefeated||hurtTime>0)return false;Health--;hurtTime=.43f;tea?.Interrupt();if(IsDefeated){queuedSwing=false;swingTime=-1;}return true;}
internal void ResetTargets(){Health=MaxHealth;hurtTime=0;queuedSwing=false;swingTime=-1;crateCut?.ResetTargets();}
/// <summary>
/// Bind stores leftArmSide as +1 or -1, depending on which side of the body's right axis the upper
/// arm sits, so the arm rolls away from the body on either rig.
/// </summary>
public float SwingProgress=>IsSwinging?swingTime/swing.length:0;internal WorkshopAttackMotion AttackMotion=>IsSwinging?WorkshopAttackMotion.Sample(SwingProgress,Beaver!=null&&Beaver.HitsRemaining>0?WorkshopAttackMotion.FocusOn(transform,head,Beaver.transform.position+Vector3.up*1.18f):Vector2.zero):default;internal void Bind(Transform chestBone,Transform headBone){chest=chestBone;head=headBone;chestRest=chestBone.localRotation;upperLeftRest=upperArmLeft.localRotation;foreLeftRest=forearmLeft.localRotation;leftArmSide=Mathf.Sign(Vector3.Dot(upperArmLeft.position-transform.position,transform.right));eyeProperties=new MaterialPropertyBlock();}
/// <summary>
/// When a tea break is active, the swing is queued instead of started, and AdvanceActions starts it
/// once the tea ends.
/// </summary>
internal void BeginSwing(){if(IsSwinging||swing==null||IsDefeated)return;if(tea!=null&&tea.Active){tea.Interrupt();queuedSwing=true;}else{crateCut?.BeginSwing();swingTime=0;}}
internal void HoldBlink(bool held){holdBlink=held;}
/// <summary>
/// The next blink is pushed to at least 0.48 s away, which is longer than the wink's 0.294 s (0.098
/// + 0.064 + 0.132).
/// </summary>
internal void Wink(int side){winkSide=side;winkAge=0;blinkAge=-1;blinkTimer=Mathf.Max(.48f,blinkTimer);}
internal void PreviewMouth(float opening){mouthPreview=opening;}
public void SetGaze(Vector2 direction){gazeTarget=Vector2.ClampMagnitude(direction,1);}
/// <summary>
/// Tea only advances while it is allowed and the character is not hurt, swinging or defeated, and
/// is nearly still.
/// </summary>
internal void AdvanceActions(float gait,float flight,float crouch,float dt){if(IsSwinging){swingTime+=dt;if(swingTime>=swing.length)swingTime=-1;}hurtTime=Mathf.Max(0,hurtTime-dt);tea?.Advance(teaIdle&&!IsDefeated&&hurtTime<=0&&!IsSwinging&&gait<.08f&&flight<.04f&&crouch<.06f,dt);if(queuedSwing&&(tea==null||!tea.Active)){queuedSwing=false;BeginSwing();}}
/// <summary>
/// The chest rotation is read before the clip is sampled, then re-applied as leaned × inverse(rest)
/// × sampled, so the lean offset sits on top of the clip pose. When no preview or speech is set,
/// the mouth takes the largest motion value. Example: once defeated, the mouth opens to 0.8 × 0.52
/// = 0.416.
/// </summary>
internal void Tick(float wave,float gait,float flight,float tuck,float landing,float crouch,float dt,WorkshopAttackMotion attack,float clothWind){Pose(upperArmLeft,upperLeftRest,transform.forward,-leftArmSide*15);Turn(upperArmLeft,transform.right,wave*gait*15-tuck*11-crouch*22-14*attack.Load+17*attack.Effort);Pose(forearmLeft,foreLeftRest,transform.right,-12-tuck*22-crouch*19-19*attack.Load+7*attack.Effort);Quaternion leaned=chest.localRotation;swing.SampleAnimation(rigModel,IsSwinging?swingTime:0);chest.localRotation=leaned*Quaternion.Inverse(chestRest)*chest.localRotation;if(squatCloth!=null)foreach(SkinnedMeshRenderer tank in squatCloth)tank.SetBlendShapeWeight(0,Mathf.Min(1,Mathf.Max(crouch,TeaSeat*.69f)+clothWind)*100f);tea?.ApplyPose();crateCut?.AfterPose(SwingProgress,IsSwinging);blinkTimer-=dt;if(blinkTimer<=0&&winkAge<0&&!holdBlink){blinkAge=0;blinkTimer=3.25f+.5f*gait;}float closed=holdBlink?1:Blink(ref blinkAge,.078f,.035f,.097f,dt),wink=Blink(ref winkAge,.098f,.064f,.132f,dt),strikeSquint=attack.Load*.35f+attack.Effort*.44f;leftEyelid.SetBlendShapeWeight(0,100*Mathf.Max(strikeSquint,Mathf.Max(closed,winkSide<0?wink:0)));rightEyelid.SetBlendShapeWeight(0,100*Mathf.Max(strikeSquint*.84f,Mathf.Max(closed,winkSide>0?wink:0)));Vector2 gazeGoal=gazeTarget.sqrMagnitude>.001f?gazeTarget:attack.Focus*attack.Attention;gazePosition=Vector2.MoveTowards(gazePosition,gazeGoal,dt*8.1f);RefreshEye(leftEye);RefreshEye(rightEye);float open=mouthPreview>=0?mouthPreview:speechOpening;if(open<0)open=Mathf.Max(Mathf.Max(Mathf.Max(flight*.53f,landing*.24f),HitPose*.52f),attack.Attention>0||IsSwinging?.056f*attack.Load+.58f*attack.Effort:IsDrinkingTea?.38f:0);mouthOpening=Mathf.MoveTowards(mouthOpening,open,dt*8);foreach(SkinnedMeshRenderer part in mouthParts)part.SetBlendShapeWeight(0,mouthOpening*100);}
/// <summary>
/// Gaze is shown by shifting the eye texture's offset, opposite to the gaze, by 0.22 horizontally
/// and 0.16 vertically.
/// </summary>
void RefreshEye(Renderer eye){eye.GetPropertyBlock(eyeProperties);eyeProperties.SetVector(BaseMapTransform,new Vector4(1,1,-gazePosition.x*.22f,-gazePosition.y*.16f));eye.SetPropertyBlock(eyeProperties);}
/// <summary>
/// Returns the lid closure as age runs: it closes smoothly, holds shut, then opens smoothly. After
/// that it resets age to -1, which means idle.
/// </summary>
static float Blink(ref float age,float closing,float closed,float opening,float dt){if(age<0)return 0;age+=dt;if(age<closing)return Mathf.SmoothStep(0,1,age/closing);if(age<closing+closed)return 1;if(age<closing+closed+opening)return Mathf.SmoothStep(1,0,(age-closing-closed)/opening);age=-1;return 0;}
/// <summary>
/// Rotates from the rest pose, so nothing builds up over frames. The world axis is converted into
/// the parent's space.
/// </summary>
static void Pose(Transform part,Quaternion rest,Vector3 axis,float angle){part.localRotation=Quaternion.AngleAxis(angle,part.parent.InverseTransformDirection(axis))*rest;}
/// <summary>
/// Turns from the current rotation, so it must follow a Pose on the same bone each frame, or the
/// turns pile up.
/// </summary>
static void Turn(Transform part,Vector3 axis,float angle){part.localRotation=Quaternion.AngleAxis(angle,part.parent.InverseTransformDirection(axis))*part.localRotation;}}}
