/*
 * Enumerations for the kinds of plan sides and plan boxes.
 */
namespace BraroVel.App.Services
{
    public enum SideKind { Street, Yard, Neighbor }

    public enum PlanBoxKind { Stair, Elevator, Opening, Balcony, Setback, Ramp, Storage, Core, Gap, Residential, Annotation }
}
