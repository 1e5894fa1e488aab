/// <summary>
/// Reads a BeforeEntity member from the context at run time through dynamic binding.
/// </summary>
public static class RunnerExample
{
    public static void Work(object context)
    {
        if (((dynamic)context).BeforeEntity == null)
        {
        }
    }
}
