namespace BrideTra.Core.Fiscal
{
    /// <summary>
    /// Programın cihazı beklediği adres: inPOS'ta cihaz bu IP:port'a bağlanır ve uygulama no ile eşlenir.
    /// </summary>
    public sealed class ConnectionPlan
    {
        public string ListenIp { get; set; } = "0.0.0.0";
        public int Port { get; set; }
        public int ApplicationNo { get; set; }

        /// <summary>
        /// The address the program listens on, as the messages print it: "192.168.1.20:59000".
        /// </summary>
        public override string ToString() => ListenIp + ":" + Port;
    }
}
