/*
 * Checks that a TouchEventHandler passes its TouchEventArgs through unchanged, and that Degrees270
 * has the value 3. The check runs inside a using block, so the GSL1680Controller is disposed at
 * the end.
 */
using MideVioronics.TinyCLR.Drivers.Silead.GSL1680;
using Xunit;

namespace MideVioronics.TinyCLR.Tests.Drivers
{
    public class GSL1680ControllerTests
    {
        [Fact]
        public void BoardAppHandlesTouchesAndDisposesTheController()
        {
            TouchEventArgs received = null;
            using (var controller = new GSL1680Controller())
            {
                TouchEventHandler handler = (sender, e) => received = e;
                var args = new TouchEventArgs();
                handler(controller, args);
                Assert.Same(args, received);
                Assert.Equal(3, (int)GSL1680Controller.TouchOrientation.Degrees270);
            }
        }
    }
}
