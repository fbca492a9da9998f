/*
 * Starts an in-process MQTTnet broker on a free loopback port and checks that MqttBridge connects,
 * publishes a value on a topic built from device and tag, disconnects, and reports failure once
 * the broker is gone. The broker's publish interceptor completes a task with the first topic and
 * payload it sees, and the test awaits it with a time limit.
 */
using System.Net;
using System.Net.Sockets;
using FieldbusAnalyzer.Infrastructure.Mqtt;
using MQTTnet;
using MQTTnet.Server;

namespace FieldbusAnalyzer.Tests.Infrastructure;

public class MqttBridgeTests
{
    [Fact]
    public async Task PublishValue_ReachesBrokerOnDeviceTagTopic()
    {
        int port = FreePort.Tcp();

        using var server = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointPort(port)
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointBoundIPV6Address(IPAddress.IPv6Loopback).Build());
        // Continuations run asynchronously so the test does not resume inside the broker's
        // interceptor callback.
        var got = new TaskCompletionSource<(string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.InterceptingPublishAsync += e =>
        {
            got.TrySetResult((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        await server.StartAsync();

        using var bridge = new MqttBridge();
        // Disconnecting before any connect must not throw.
        await bridge.DisconnectAsync();
        Assert.True(await bridge.ConnectAsync("127.0.0.1", port));
        await bridge.PublishValueAsync("Boiler/1", "Temp", "21.5 °C");
        // The slash in "Boiler/1" becomes an underscore, so the device name stays one topic level
        // under "fieldbus".
        Assert.Equal(("fieldbus/Boiler_1/Temp", "21.5 °C"), await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        await bridge.DisconnectAsync();
        Assert.False(bridge.IsConnected);
        await server.StopAsync();
        // With the broker stopped, ConnectAsync returns false instead of throwing.
        Assert.False(await bridge.ConnectAsync("127.0.0.1", port));
    }
}
