/*
 * A scene marker component that holds a point kind and a lane. Configure sets both at once, and
 * the read-only properties expose them to WorkshopVillageTeamPlan.ReadStations, which turns each
 * marker into a station.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    public enum WorkshopVillageLane { West, Center, East }
    public enum WorkshopVillagePointKind { Hold, Transit, Regroup }

    [DisallowMultipleComponent]
    public sealed class WorkshopVillageTacticalPoint : MonoBehaviour
    {
        [SerializeField] private WorkshopVillagePointKind kind;
        [SerializeField] private WorkshopVillageLane lane;
        public WorkshopVillagePointKind Kind => kind;
        public WorkshopVillageLane Lane => lane;
        public void Configure(WorkshopVillagePointKind pointKind, WorkshopVillageLane pointLane) { kind = pointKind; lane = pointLane; }
    }
}
