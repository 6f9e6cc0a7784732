/*
 * Sets user policy values for the wallpaper and Vd3d policies and checks the user-experience
 * accessors of the policy session. Setting AllowDesktopWallPaper to 0 gives false and Vd3dEnabled
 * 1 gives true. GraphicsQuality is not set, so Medium is the value read without a policy.
 */
namespace Obrotro.Tests.Part083
{
    using Obrotro.GroupPolicy.GpfxObjects;
    using Obrotro.Tests.Accessors;
    using Xunit;

    [Collection("Registry")]
    public class UserExperienceAccessorsTests
    {
        [Fact]
        public void ReadsUserExperiencePolicies()
        {
            using (new PolicyValues()
                .Set(PolicyValues.User("UXPolicies"), "AllowDesktopWallPaper", 0)
                .Set(PolicyValues.User("Vd3d"), "Vd3dEnabled", 1))
            {
                var settings = new UserExperienceAccessors(PolicyValues.Session);
                Assert.False(settings.AllowWallPaper);
                Assert.True(settings.AeroRedirection);
                Assert.Equal(GraphicsQualityEnum.Medium, settings.GraphicsQuality);
            }
        }
    }
}
