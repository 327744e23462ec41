/*
 * Builds a small mouth prop from cylinder primitives and a separate smoke particle system under
 * one owner, then keeps the prop posed on a bone. Bind records the bite pose relative to that
 * bone. Render, called each frame, shows or hides the prop, pulses the ember and emits timed
 * single-particle puffs. Clear stops the smoke and hides the prop, and Release destroys the
 * materials and texture created here. Render shows nothing until Bind has run.
 */
using System;
using System.Buffers.Binary;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.OnScreen;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace TorbeDor.Workshop
{
internal sealed class WorkshopTobacco{readonly Transform prop,ember;readonly ParticleSystem trail;readonly Texture2D smokeTexture;readonly Material paper,band,cinder,ash,smokePaint;Transform follow;Vector3 bite;Quaternion biteRotation;float untilPuff;internal bool Permanent{get;}

/// <summary>
/// Rod lays a cylinder along local z by rotating it 90 degrees on x. The primitive is two units
/// tall, so the y scale is half the wanted length. Its collider is disabled first because Destroy
/// only takes effect later in the frame.
/// </summary>
internal WorkshopTobacco(Transform owner,bool permanent){Transform Rod(string name,float z,float length,float width,Material paint){GameObject rod=GameObject.CreatePrimitive(PrimitiveType.Cylinder);rod.name=name;Transform value=rod.transform;value.SetParent(prop,false);value.SetLocalPositionAndRotation(new Vector3(0,0,z),Quaternion.Euler(90,0,0));value.localScale=new Vector3(width,length*.5f,width);Renderer renderer=rod.GetComponent<MeshRenderer>();renderer.sharedMaterial=paint;renderer.shadowCastingMode=ShadowCastingMode.Off;Collider collider=rod.GetComponent<Collider>();collider.enabled=false;UnityEngine.Object.Destroy(collider);return value;}Permanent=permanent;prop=new GameObject("BİRİNCİ · ağız aksesuarı").transform;
prop.SetParent(owner,false);
paper=Solid(new Color(.88f,.83f,.70f));band=Solid(new Color(.32f,.36f,.30f));cinder=Solid(new Color(.97f,.42f,.13f));ash=Solid(new Color(.36f,.31f,.27f));
Rod("Yuvarlanmış kâğıt",0.030f,0.067f,.0125f,paper);Rod("Solmuş baskı kuşağı",0.045f,.004f,.013f,band);Rod("Gri kül halkası",0.064f,.007f,.0122f,ash);ember=Rod("Turuncu uç",0.0685f,.0035f,.0104f,cinder);prop.gameObject.SetActive(false);
// Emission and shape are off, so particles come only from the Emit calls in Render. World-space
// simulation leaves puffs behind as the head moves.
GameObject smoke=new GameObject("Aksesuar dumanı");smoke.transform.SetParent(owner,false);trail=smoke.AddComponent<ParticleSystem>();var main=trail.main;main.loop=true;main.playOnAwake=false;main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=12;
main.startLifetime=new ParticleSystem.MinMaxCurve(.57f,1.02f);main.startSize=new ParticleSystem.MinMaxCurve(.034f,.052f);
main.startSpeed=0;main.startColor=new Color(.79f,.77f,.74f,.36f);main.startRotation=new ParticleSystem.MinMaxCurve(-Mathf.PI,Mathf.PI);
// Size is 1.85 times a curve running from .56 to 1, so a .04 puff grows from about .041 to .074.
var emission=trail.emission;emission.enabled=false;var shape=trail.shape;shape.enabled=false;var size=trail.sizeOverLifetime;size.enabled=true;size.size=new ParticleSystem.MinMaxCurve(1.85f,AnimationCurve.Linear(0,.56f,1,1));
var fade=trail.colorOverLifetime;fade.enabled=true;var gradient=new Gradient();gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(.40f,0),new GradientAlphaKey(.86f,.24f),new GradientAlphaKey(0,1)});fade.color=gradient;
smokeTexture=WorkshopProjectiles.SmokeSprite();smokePaint=new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));smokePaint.SetTexture("_BaseMap",smokeTexture);smokePaint.SetFloat("_Surface",1);smokePaint.SetFloat("_SrcBlend",5);smokePaint.SetFloat("_DstBlend",10);smokePaint.SetFloat("_ZWrite",0);smokePaint.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");smokePaint.renderQueue=3000;Renderer smokeRenderer=smoke.GetComponent<ParticleSystemRenderer>();smokeRenderer.sharedMaterial=smokePaint;smokeRenderer.shadowCastingMode=ShadowCastingMode.Off;smokeRenderer.receiveShadows=false;}

/// <summary>
/// Stores the bite pose in the bone's space so Render can rebuild it as the bone moves.
/// </summary>
internal void Bind(Transform bone,Vector3 worldBite,Quaternion angle){follow=bone;bite=bone.InverseTransformPoint(worldBite);biteRotation=Quaternion.Inverse(bone.rotation)*angle;}
internal void Render(bool alive,bool takingBreak,float age,Vector3 wind,float dt){bool show=alive&&follow!=null&&(Permanent||takingBreak);if(prop.gameObject.activeSelf!=show)prop.gameObject.SetActive(show);if(!show)return;prop.SetPositionAndRotation(follow.TransformPoint(bite),follow.rotation*biteRotation);
float pulse=takingBreak?Mathf.Sin(Mathf.PI*Mathf.InverseLerp(.19f,1.59f,age)):0;float diameter=Mathf.Lerp(.0104f,.0135f,pulse);ember.localScale=new Vector3(diameter,.00175f,diameter);
// The countdown pauses while the prop is hidden. A break emits no puff before age .34 and then one
// every .255 s; otherwise one puff comes every 1.13 s. Wind adds at most .19 of speed, so wind 3
// gives .261, which is clamped to .19.
untilPuff-=dt;if(untilPuff>0||(takingBreak&&age<.34f))return;if(!trail.isPlaying)trail.Play();untilPuff=takingBreak?.255f:1.13f;trail.Emit(new ParticleSystem.EmitParams{position=prop.TransformPoint(Vector3.forward*.075f),velocity=Vector3.up*(takingBreak?.125f:.076f)+Vector3.ClampMagnitude(wind*.087f,.19f)},1);}

/// <summary>
/// A zero timer makes the next shown frame puff at once.
/// </summary>
internal void Clear(){untilPuff=0;trail.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);prop.gameObject.SetActive(false);}
internal void Release(){UnityEngine.Object.Destroy(paper);UnityEngine.Object.Destroy(band);UnityEngine.Object.Destroy(cinder);UnityEngine.Object.Destroy(ash);UnityEngine.Object.Destroy(smokePaint);UnityEngine.Object.Destroy(smokeTexture);}
static Material Solid(Color color){Material material=new Material(Shader.Find("Universal Render Pipeline/Lit")){color=color};material.SetFloat("_Smoothness",.17f);return material;}}
}
