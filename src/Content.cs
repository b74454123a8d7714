/// <summary>
/// Holds one chat message that peers serialize to JSON and send over TCP.
/// </summary>
public class Content
{
    public string Sender { get; set; } = "";
    public string Message { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public DateTime SentAt { get; set; }
    public bool ByUser { get; set; }
}
