using MQTTnet;

namespace FieldbusAnalyzer.Infrastructure.Mqtt;

/// <summary>
/// Publishes polled values to an MQTT broker, one message per reading on
/// "{TopicPrefix}/{device}/{tag}" with the value as UTF-8 text. No call throws: a failed connect
/// returns false and a failed publish is dropped, since the polling loops must go on.
/// </summary>
public sealed class MqttBridge : IDisposable
{
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();

    public string TopicPrefix { get; set; } = "fieldbus";

    public bool IsConnected => _client.IsConnected;

    /// <summary>Connects to host:port within 5 seconds; true when connected.</summary>
    public async Task<bool> ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        try
        {
            if (_client.IsConnected) await _client.DisconnectAsync(cancellationToken: ct).ConfigureAwait(false);
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(host, port)
                .WithClientId("FieldbusAnalyzer-" + Guid.NewGuid().ToString("N")[..8])
                .WithTimeout(TimeSpan.FromSeconds(5))
                .Build();
            await _client.ConnectAsync(options, ct).ConfigureAwait(false);
            return _client.IsConnected;
        }
        catch (Exception) { return false; }
    }

    /// <summary>'/', '+' and '#' in names become '_', so each name stays one topic level.</summary>
    public async Task PublishValueAsync(string device, string tag, string value)
    {
        if (!_client.IsConnected) return;
        try
        {
            var message = new MqttApplicationMessageBuilder()
                .WithTopic($"{TopicPrefix}/{TopicLevel(device)}/{TopicLevel(tag)}")
                .WithPayload(value)
                .Build();
            await _client.PublishAsync(message).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    /// <summary>Does nothing when not connected. Safe to block on from the UI thread (App.OnExit).</summary>
    public async Task DisconnectAsync()
    {
        if (!_client.IsConnected) return;
        try { await _client.DisconnectAsync().ConfigureAwait(false); }
        catch (Exception) { }
    }

    public void Dispose() => _client.Dispose();

    private static string TopicLevel(string name) => name.Replace('/', '_').Replace('+', '_').Replace('#', '_');
}
