namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// One composed initial response and the generation it was recorded under.
    /// </summary>
    internal sealed class KitchenSnapshot
    {
        public KitchenSnapshot(string body, long generation)
        {
            Body = body;
            Generation = generation;
        }

        public string Body { get; }
        public long Generation { get; }
    }
}
