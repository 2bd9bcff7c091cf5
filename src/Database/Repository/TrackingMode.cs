/*
 * How queries treat loaded entities; repository reads default to NoTracking.
 */
namespace RalneRex.Src.Database.Repository;

public enum TrackingMode
{
    Track,
    NoTracking,
    NoTrackingWithIdentityResolution
}
