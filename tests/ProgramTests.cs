/*
 * Runs the service's Main against a live broker, with a purged input queue and a temporary queue
 * bound to the output exchange, then checks what was written and what was consumed; also checks
 * GetNodeValue.
 */
#:package xunit.v3@3.2.2
#:project ../src/TransformationService.csproj
#:property PublishAot=false
using System;
using System.Text;
using System.Xml.Linq;
using Foundry.IntegrationGateway.Common;
using Foundry.IntegrationGateway.Components.TransformationService;
using RabbitMQ.Client;
using Xunit;

public class TransformationTests
{
    [Fact]
    public void MainWritesOneMessagePerPartAndRejectsARefusedOne()
    {
        var settings = App<MqSettings>.Instance;
        using var connection = new ConnectionFactory { Uri = new Uri(settings.Uri) }.CreateConnection();
        using var channel = connection.CreateModel();
        channel.QueueDeclare(settings.ReadFromQueueName, true, false, false);
        // Purging leaves the input with exactly the three messages below; the second is malformed
        // XML.
        channel.QueuePurge(settings.ReadFromQueueName);
        var written = channel.QueueDeclare().QueueName;
        channel.QueueBind(written, settings.WriteToExchangeName, "");
        foreach (var message in new[] { "<orders><order>a</order></orders>", "<orders>", "<orders><order>b</order><order>c</order></orders>" })
        {
            channel.BasicPublish("", settings.ReadFromQueueName, null, Encoding.UTF8.GetBytes(message));
        }

        // Main is expected to return once this span ends; App<T> caches the instance, so the
        // change reaches any code reading it.
        App<Settings>.Instance.LifeSpan = TimeSpan.FromSeconds(5);
        Program.Main(null);

        foreach (var text in new[] { "a", "b", "c" })
        {
            var result = channel.BasicGet(written, true);
            Assert.Equal($"<invoice>{text}</invoice>", Encoding.UTF8.GetString(result.Body.Span));
            // Each output "<invoice>x</invoice>" is 9 + 1 + 10 = 20 characters, the value recorded
            // under OutboundLength.
            Assert.Equal(20, result.BasicProperties.Headers["OutboundLength"]);
        }
        Assert.Null(channel.BasicGet(written, true));
        // The malformed message must have been rejected without requeue, leaving the input queue
        // empty.
        Assert.Equal(0u, channel.MessageCount(settings.ReadFromQueueName));
    }

    [Fact]
    public void GetNodeValueConvertsTheTextOrGivesTheDefault()
    {
        Assert.Equal(42, Program.GetNodeValue<int>(new XElement("n", "42")));
        Assert.Equal(0, Program.GetNodeValue<int>(null));
    }
}
