/*
 * Checks that Auto.GetActualTarget returns a target whose ProductId matches each DMProducts value,
 * and returns null for id 0x01.
 */
using System;
using OpenOCD.Targets;
using OpenOCD.Targets.Generic;
using Xunit;

namespace OpenOCD.Tests
{
    public class TargetsTests
    {
        [Fact]
        public void GetActualTargetBuildsTheBoardOfEachProductId()
        {
            // Enum.GetValues lists every declared member, so a product added to DMProducts is
            // tested without editing this loop.
            foreach (DMProducts product in Enum.GetValues(typeof(DMProducts)))
            {
                IDMTarget target = Auto.GetActualTarget((byte)product);
                Assert.NotNull(target);
                Assert.Equal((byte)product, target.ProductId);
            }
            Assert.Null(Auto.GetActualTarget(0x01));
        }
    }
}
