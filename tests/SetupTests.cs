/*
 * Tests of the installer's jobs, through Setup's own private static members (the class is
 * internal and the program has no other surface, so they are reached by reflection).
 */
using System;
using System.Reflection;
using Xunit;

public class SetupTests
{
    private static readonly Type Setup = Type.GetType("Setup, Setup", true);

    private static object Call(string name, params object[] args)
    {
        try
        {
            return Setup.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException error)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            throw;
        }
    }

    [Fact]
    public void OtherArgumentsExitWithTwo()
    {
        Assert.Equal(2, Call("Main", (object)new[] { "a", "b" }));
    }
}
