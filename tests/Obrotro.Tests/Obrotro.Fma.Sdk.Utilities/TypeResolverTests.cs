/*
 * Checks that TypeResolver registers one factory for several interfaces, runs it lazily once, and
 * lets one interface's instance be replaced.
 */
using Obrotro.Fma.Sdk.Utilities;
using Xunit;

namespace Obrotro.Tests.FmaSdkUtilities
{
    public class TypeResolverTests
    {
        public interface IFirst { }

        public interface ISecond { }

        public interface IThird { }

        /// <summary>
        /// One class that implements all three interfaces, so a single instance can serve each of
        /// them.
        /// </summary>
        private sealed class Both : IFirst, ISecond, IThird { }

        [Fact]
        public void RegisterBuildsOneInstanceOnFirstReadForEveryInterface()
        {
            // The built counter shows whether the factory has run: 0 after Register, 1 after the
            // first read, and still 1 after reads through the other two interfaces.
            int built = 0;
            TypeResolver<Both, IFirst, ISecond, IThird>.Register(() => { built++; return new Both(); });
            Assert.Equal(0, built);

            IFirst first = TypeResolver<IFirst>.Instance;
            Assert.Equal(1, built);
            Assert.Same(first, TypeResolver<ISecond>.Instance);
            Assert.Same(first, TypeResolver<IThird>.Instance);
            Assert.Equal(1, built);

            var replacement = new Both();
            // Resolver state is static for each generic type, so this replacement stays in place
            // for any later reads in the same process.
            TypeResolver<IFirst>.Instance = replacement;
            Assert.Same(replacement, TypeResolver<IFirst>.Instance);
        }
    }
}
