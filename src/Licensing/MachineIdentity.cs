namespace TimeToStart.Licensing;

public sealed record MachineIdentity(string M1, string M2)
{
    public static MachineIdentity Current => throw new NotImplementedException();
}
