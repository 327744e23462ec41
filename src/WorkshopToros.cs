/*
 * Spawns a vehicle from a Resources prefab and moves it kinematically with its own speed and
 * steering model. It rests the vehicle on the ground through four downward raycasts rather than a
 * Rigidbody. Build repaints the model and wraps each wheel in a pivot that PoseTyres turns, while
 * TrySuspension and FindGround settle the body for both the constructor and Drive. Drivers enter
 * through Board and leave through Leave, Reset or TickParked, and Read eases toward a given pose
 * instead of driving.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
internal sealed class WorkshopToros
{
/// <summary>
/// One TyreCircumference of Travel is one full wheel turn. Every physics query shares hits and
/// reads it before the next query refills it, so each query sees at most 16 hits.
/// </summary>
const float TyreCircumference=1.8032743f;readonly Transform[] tyres=new Transform[4];readonly RaycastHit[] hits=new RaycastHit[16];readonly List<Material> paints=new();readonly Pose parking;readonly int index;float speed;
internal Transform Root{get;}internal int Index=>index;internal WorkshopArmoryFighter Driver{get;private set;}internal float Steering{get;private set;}internal float Travel{get;private set;}

internal WorkshopToros(Transform owner,int index,Vector3 position,Quaternion rotation){this.index=index;Root=new GameObject("Beyaz Toros Station "+(index+1)).transform;Root.SetParent(owner,false);Root.SetPositionAndRotation(position,rotation);
// The parking pose is recorded after the settle, so Reset returns the vehicle to its grounded
// spot.
BoxCollider body=Root.gameObject.AddComponent<BoxCollider>();body.center=new Vector3(0,.79f,0);body.size=new Vector3(1.61f,1.36f,4.05f);Build();if(TrySuspension(position,rotation,out Pose parked))Root.SetPositionAndRotation(parked.position,parked.rotation);parking=new Pose(Root.position,Root.rotation);}

internal void Board(WorkshopArmoryFighter fighter){Driver=fighter;fighter.EnterToros(index,Root);}
/// <summary>
/// Exit is refused above 2.2 speed. The left side is tried first, and a side needs ground plus a
/// clear capsule. Physics.DefaultRaycastLayers skips only layer 2.
/// </summary>
internal bool Leave(){if(Driver==null||Mathf.Abs(speed)>2.2f)return false;foreach(float side in new[]{-1f,1f}){Vector3 probe=Root.TransformPoint(side*1.47f,.28f,.35f);
// The capsule checks a .27-radius body from .31 to 1.47 above the ground found 1.47 to the side.
if(FindGround(probe,out Vector3 ground)&&!Physics.CheckCapsule(ground+Vector3.up*.31f,ground+Vector3.up*1.47f,.27f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore)){Driver.ExitToros(ground+Vector3.up*.035f,Root.rotation);Driver=null;return true;}}return false;}
internal void Reset(){if(Driver!=null){Driver.ExitToros(Root.position+Root.right*1.6f,Root.rotation);Driver=null;}speed=Steering=Travel=0;Root.SetPositionAndRotation(parking.position,parking.rotation);PoseTyres();}
internal void Dispose(){foreach(Material material in paints)UnityEngine.Object.Destroy(material);}
internal void Drive(float steer,float throttle,bool brake,float dt)
{
Steering=Mathf.MoveTowards(Steering,steer,dt*3.8f);
// The speed target is 11 times forward throttle or 4.5 times reverse throttle. Speed moves 16 per
// second while braking, 5.9 under throttle and 3.5 when coasting, so full throttle from rest
// reaches 11 in about 1.9 s.
float target=throttle>0?11.0f:4.5f;speed=Mathf.MoveTowards(speed,brake?0:target*throttle,dt*(brake?16f:Mathf.Abs(throttle)>.01f?5.9f:3.5f));
// Yaw scales with speed and eases off as speed rises, so the vehicle never spins in place.
float yaw=Steering*speed*Mathf.Lerp(9f,5.4f,Mathf.Abs(speed)/11f)*dt;Quaternion heading=Quaternion.Euler(0,Root.eulerAngles.y+yaw,0);Vector3 delta=heading*Vector3.forward*speed*dt;float distance=delta.magnitude;
// At speed 11 and full steer, yaw is 11 times 5.4, about 59 degrees per second. A box close to the
// body's size sweeps along the move, skipping the vehicle and its driver, and stops .08 short of
// the nearest hit. If that shortens the move by more than .008, speed drops to zero.
if(distance>.0001f){int cast=Physics.BoxCastNonAlloc(Root.position+Vector3.up*.89f,new Vector3(.80f,.5f,2.03f),delta/distance,hits,heading,distance+.08f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);for(int i=0;i<cast;i++){RaycastHit hit=hits[i];if(!hit.transform.IsChildOf(Root)&&hit.transform.GetComponentInParent<WorkshopArmoryFighter>()!=Driver)distance=Mathf.Min(distance,Mathf.Max(0,hit.distance-.08f));}if(distance<delta.magnitude-.008f)this.speed=0f;Vector3 next=Root.position+delta.normalized*distance;
// The move is kept only if the new pose settles within .63 of the current height; otherwise the
// vehicle stays put and stops. Pitch and roll blend by 1-exp(-20 dt), which keeps the same rate at
// any frame time, and Travel is signed by the direction of travel.
if(TrySuspension(next,heading,out Pose settle)&&Mathf.Abs(settle.position.y-Root.position.y)<.63f){next.y=Mathf.MoveTowards(Root.position.y,settle.position.y,dt*3.4f);Vector3 old=Root.eulerAngles,contact=settle.rotation.eulerAngles;float blend=1-Mathf.Exp(-dt*20);Quaternion tilt=Quaternion.Euler(Mathf.LerpAngle(old.x,contact.x,blend),heading.eulerAngles.y,Mathf.LerpAngle(old.z,contact.z,blend));Root.SetPositionAndRotation(next,tilt);Travel=Mathf.Repeat(Travel+distance*(Vector3.Dot(delta,Root.forward)>0?1:-1),TyreCircumference);}else this.speed=0f;}PoseTyres();if(Driver!=null)Driver.PlaceTorosRider(Root);}
internal void TickParked(){if(Driver==null)return;if(!Driver.Alive){Driver.ExitToros(Root.position+Root.right*1.45f,Root.rotation);Driver=null;speed=0;}}
/// <summary>
/// Snaps when more than 5 units away (square distance 25); otherwise it eases toward the pose at
/// rate 14.
/// </summary>
internal void Read(Vector3 position,Quaternion rotation,float steering,float travel,float dt){float blend=(Root.position-position).sqrMagnitude>25f?1:1-Mathf.Exp(-dt*14);Root.SetPositionAndRotation(Vector3.Lerp(Root.position,position,blend),Quaternion.Slerp(Root.rotation,rotation,blend));Steering=steering;Travel=travel;PoseTyres();}
/// <summary>
/// Slots 0 and 1 are the front wheels and steer up to 28 degrees.
/// </summary>
void PoseTyres(){for(int i=0;i<tyres.Length;i++)tyres[i].localRotation=Quaternion.Euler(0,i<2?Steering*28:0,0)*Quaternion.Euler(Travel*360/TyreCircumference,0,0);}
bool TrySuspension(Vector3 position,Quaternion heading,out Pose settled)
{
// Every wheel needs ground under the candidate pose within .66 of its height, or the whole settle
// fails.
settled=default;System.Span<Vector3> grounds=stackalloc Vector3[4];for(int i=0;i<tyres.Length;i++){Vector3 local=tyres[i].localPosition,world=position+heading*new Vector3(local.x,0,local.z);if(!FindGround(world,out grounds[i]))return false;if(Mathf.Abs(grounds[i].y-position.y)>.66f)return false;}
// Slots run front-left, front-right, rear-left, rear-right, so the sums are front minus rear and
// right minus left, and their cross product points up. A normal with y under .76, about 40 degrees
// of tilt, is refused. The height is the mean of the four contacts plus .025.
Vector3 longitudinal=(grounds[0]+grounds[1]-grounds[2]-grounds[3]).normalized,lateral=(grounds[1]+grounds[3]-grounds[0]-grounds[2]).normalized,normal=Vector3.Cross(longitudinal,lateral).normalized;if(normal.y<.76f)return false;position.y=(grounds[0].y+grounds[1].y+grounds[2].y+grounds[3].y)*.25f+.025f;settled=new Pose(position,Quaternion.LookRotation(longitudinal,normal));return true;
}
/// <summary>
/// The ray covers from 1 above to 1.7 below the point. Own colliders, fighters and faces with a
/// normal y under .71 are skipped, and the nearest remaining hit wins.
/// </summary>
bool FindGround(Vector3 position,out Vector3 ground){ground=default;int count=Physics.RaycastNonAlloc(position+Vector3.up,Vector3.down,hits,2.7f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);bool found=false;float nearest=float.PositiveInfinity;for(int i=0;i<count;i++){var hit=hits[i];if(hit.transform.IsChildOf(Root)||hit.normal.y<.71f||hit.distance>=nearest||hit.transform.GetComponentInParent<WorkshopArmoryFighter>()!=null)continue;nearest=hit.distance;ground=hit.point;found=true;}return found;}
void Build()
{
// If the front marker lies behind the root, the model turns 180 degrees so forward is +z. Each
// distinct material name gets one replacement, shared by every slot that uses it.
var prefab=Resources.Load<GameObject>("SuppliedModels/Toros/WhiteToros");if(prefab==null)throw new System.InvalidOperationException("Beyaz Toros modeli eksik.");Transform model=UnityEngine.Object.Instantiate(prefab,Root,false).transform;model.name="Beyaz Toros gövdesi";Transform[] all=model.GetComponentsInChildren<Transform>(true);Transform front=System.Array.Find(all,part=>part.name=="TorosFront");if(front==null)throw new System.InvalidOperationException("Toros ön yön noktası eksik.");if(Root.InverseTransformPoint(front.position).z<0)model.localRotation=Quaternion.Euler(0,180,0);var materials=new Dictionary<string,Material>(System.StringComparer.Ordinal);foreach(Renderer renderer in model.GetComponentsInChildren<Renderer>(true)){var replacement=renderer.sharedMaterials;for(int i=0;i<replacement.Length;i++){if(replacement[i]==null)continue;string name=replacement[i].name;if(!materials.TryGetValue(name,out Material material))materials.Add(name,material=PaintModelPart(name));replacement[i]=material;}renderer.sharedMaterials=replacement;}
// Pivots are indexed by quadrant, with front at +z and left at -x. Two wheels in one quadrant
// leave a slot empty, which throws.
foreach(Transform child in all){bool wheel=child.name=="WheelFL"||child.name=="WheelFR"||child.name=="WheelRL"||child.name=="WheelRR";if(!wheel)continue;Vector3 local=Root.InverseTransformPoint(child.position);int index=(local.z>0?0:2)+(local.x<0?0:1);Transform suspension=new GameObject(child.name+" · direksiyon ve dönüş").transform;suspension.SetParent(Root,false);suspension.localPosition=local;child.SetParent(suspension,true);tyres[index]=suspension;}if(System.Array.Exists(tyres,tyre=>tyre==null))throw new System.InvalidOperationException("Toros’un dört teker bağlantısı tamamlanamadı.");
}
Material PaintModelPart(string name)
{
var (color,metallic,smoothness)=name switch{"TorosPaint"=>(new Color(.962f,.951f,.921f),.14f,.69f),"TorosTrim"=>(new Color(.89f,.87f,.83f),.04f,.46f),"TorosChrome"=>(new Color(.68f,.71f,.73f),.64f,.84f),"TorosWheelMetal"=>(new Color(.56f,.57f,.57f),.42f,.52f),"TorosGlass"=>(new Color(.20f,.27f,.30f),.32f,.87f),"TorosRubber"=>(new Color(.084f,.078f,.077f),.04f,.26f),"TorosCabin"=>(new Color(.123f,.113f,.102f),0f,.23f),"TorosCarpet"=>(new Color(.220f,.200f,.180f),0f,.11f),_=>(Color.white,.08f,.53f)};
// Cull 0 renders both faces.
Material material=new Material(Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard")){name=name,color=color};material.SetFloat("_Metallic",metallic);material.SetFloat("_Smoothness",smoothness);material.SetFloat("_Cull",0f);
// Every material is kept so Dispose can destroy it.
Texture2D map=Resources.Load<Texture2D>("SuppliedModels/Toros/"+name);if(map!=null)material.mainTexture=map;paints.Add(material);return material;
}
}
}
