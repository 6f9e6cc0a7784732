/*
 * Declares delegate shapes for environment tests: per object with many results, parameterless with
 * one, and per object with one.
 */
using System.Collections.Generic;
using Obrotro.EnvTest.Interfaces;

namespace Obrotro.Fma.Sdk.ServiceCore
{
    public delegate IList<EnvTestComponentResult> EnvTestMethod(EnvTestPlatformObjectId objectId);
    public delegate EnvTestComponentResult SimpleEnvTestMethod();
    public delegate EnvTestComponentResult EnvTestMethodSingleResult(EnvTestPlatformObjectId objectId);
}
