namespace EvtaBex
{
    public class ProcessItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Memory { get; set; } = "";
        public bool CanKill { get; set; }
    }
}
