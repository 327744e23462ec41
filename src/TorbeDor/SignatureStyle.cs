/*
 * Declares the signature style enum, whose eighteen members take implicit values 0 to 17 in
 * declaration order.
 */
using Cinemachine;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace TorbeDor
{
    internal enum SignatureStyle { Tea, Saw, PanelGuard, Chili, Alley, PotLid, Soup, EvilEye, LowGear, Log, Feint, Mud, Burrow, Canopy, Quills, Watch, Bark, Shepherd }
}
