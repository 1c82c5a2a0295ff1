namespace Selbedex.Player.Setup.Engine;

/// <summary>One progress report: the step running, its index in the plan, and the overall 0..1 fraction.</summary>
public sealed record SetupProgress(SetupStep Step, int StepIndex, double Overall);
