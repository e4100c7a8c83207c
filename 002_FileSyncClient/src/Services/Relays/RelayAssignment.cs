namespace FileSyncClient.Services.Relays
{
    /// <summary>One relayed remote this PC is told to listen on, as a poll of rtc.php lists it
    /// (<c>relays</c>: host, port, pin, token). The relay's certificate must match
    /// <see cref="Pin"/>; <see cref="Token"/> names the remote at the relay.</summary>
    public sealed record RelayAssignment(string Host, int Port, string Pin, string Token)
    {
        /// <summary>One line per relayed remote: a line whose token stays listed keeps running.</summary>
        public string Key => Token;
    }
}
