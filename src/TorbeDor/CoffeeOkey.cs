/*
 * Defines a serializable record of one okey move, holding integer id, seat, tile and source fields
 * and a move kind, plus enums for move kinds and finish types.
 */
using System;
using DG.Tweening;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace TorbeDor
{
    [Serializable]
    internal struct CoffeeOkeyMove
    {
        public int id;
        public int seat;
        public int tile;
        public int from;
        public CoffeeOkeyMoveKind kind;
    }
    internal enum CoffeeOkeyMoveKind { Draw, Take, Discard, Finish, Show }
    internal enum OkeyFinish { None, Sets, Pairs }
}
