/*
 * Fails unless the two vectors are closer than the tolerance, showing both in the message.
 */
using UnityEngine;
using Xunit;

namespace ConveyorBelts.Tests;

internal static class Approx
{
    public static void Equal(Vector3 want, Vector3 got, float tolerance = 1e-4f)
    {
        Assert.True((want - got).magnitude < tolerance, $"expected {want}, got {got}");
    }
}
