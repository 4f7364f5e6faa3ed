using System.Reflection;

// The agent's hosting part: Load, then Execute found by name, even when Load failed.
public static class Program
{
    public static int Main(string[] args)
    {
        DeviceRiskAssessor.Load(args[0]);
        MethodInfo execute = typeof(DeviceRiskAssessor).GetMethod("Execute", BindingFlags.Static | BindingFlags.NonPublic);
        return (int)execute.Invoke(null, new object[] { "" });
    }
}
