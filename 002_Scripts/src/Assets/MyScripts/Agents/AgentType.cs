namespace CylaLor.UtilityAI.Sample
{
    // The kinds of agents the LifeSimDemoManager keeps, in its Shift+Tab order.
    public enum AgentType
    {
        Cat,
        Human,
        Mouse
    }
}
