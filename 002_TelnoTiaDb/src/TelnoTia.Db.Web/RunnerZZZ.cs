public static class RunnerZZZ
{
    public static void Work(object context)
    {
        if (((dynamic)context).BeforeEntity == null)
        {
        }
    }
}
