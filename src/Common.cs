/*
 * Runs a console service and its RabbitMQ plumbing: Starter.Start creates the service, calls
 * Initialize, blocks until Ctrl+C or the LifeSpan elapses, then calls Stop. App<T> loads settings
 * from appsettings.json, and MqSettings builds a reader and a writer, each with its own connection
 * and channel. A reader hands each delivered body to a callback, acks or rejects it by the result,
 * and exposes the message headers as Tags; a writer publishes bodies with given headers to an
 * exchange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Foundry.IntegrationGateway.Common;

public abstract class Starter
{
    public TimeSpan LifeSpan { get; set; }

    public static void Start<T>(string[] args) where T : Starter, new()
    {
        var starter = new T();
        var stopped = new ManualResetEventSlim();
        Console.CancelKeyPress += (sender, e) =>
        {
            // Cancelling the event keeps the process alive, so Stop still runs once the wait is
            // released.
            e.Cancel = true;
            stopped.Set();
        };
        starter.Initialize(args);
        // A zero LifeSpan, the default, means waiting only for Ctrl+C.
        stopped.Wait(starter.LifeSpan == TimeSpan.Zero ? Timeout.InfiniteTimeSpan : starter.LifeSpan);
        starter.Stop();
    }

    protected abstract void Initialize(string[] args = null);

    protected abstract void Stop();

    protected void ReportConsole(string message)
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");
    }
}

public static class App<T>
{
    /// <summary>
    /// The file is read once per T, when the static is first touched; later accesses return that
    /// same object, so changes to it are visible process-wide.
    /// </summary>
    public static T Instance { get; } = JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
}

public class AuthSettings
{
    public string CertificateId { get; set; }

    public string PublicKey { get; set; }

    public TimeSpan LifeSpan { get; set; }

    /// <summary>
    /// Returns a copy of the tags with the message's character count added, leaving the passed
    /// dictionary unchanged; an existing InboundLength key is overwritten.
    /// </summary>
    public IDictionary<string, object> EnrichInbound(IDictionary<string, object> tags, string message)
    {
        return new Dictionary<string, object>(tags) { ["InboundLength"] = message.Length };
    }

    public IDictionary<string, object> EnrichOutbound(IDictionary<string, object> tags, string message)
    {
        return new Dictionary<string, object>(tags) { ["OutboundLength"] = message.Length };
    }
}

public class BusinessWebException : Exception
{
    public BusinessWebException(HttpStatusCode statusCode, string response, string request)
        : base($"{(int)statusCode} {statusCode}: {response} - request: {request}")
    {
    }
}

public enum AknowledgeStatus
{
    Success,
    Failure
}

public class MqSettings
{
    public string Uri { get; set; }

    public string ReadFromQueueName { get; set; }

    public string WriteToExchangeName { get; set; }

    public MqReader CreateFromEndPoint()
    {
        return new MqReader(this);
    }

    public MqWriter CreateToEndPoint()
    {
        return new MqWriter(this);
    }
}

public abstract class MqEndPoint : IDisposable
{
    protected MqEndPoint(MqSettings settings)
    {
        _connection = new ConnectionFactory { Uri = new Uri(settings.Uri) }.CreateConnection();
        Channel = _connection.CreateModel();
    }

    public IDictionary<string, object> Tags { get; protected set; }

    protected IModel Channel { get; }

    public void Dispose()
    {
        // Closing the connection also closes the channel opened on it.
        _connection.Close();
    }

    private readonly IConnection _connection;
}

public class MqReader : MqEndPoint
{
    public MqReader(MqSettings settings) : base(settings)
    {
        ReadFromQueueName = settings.ReadFromQueueName;
        // Declares the queue durable, non-exclusive and not auto-deleted before consuming;
        // redeclaring an existing queue with other flags fails on the broker.
        Channel.QueueDeclare(ReadFromQueueName, true, false, false);
    }

    public string ReadFromQueueName { get; }

    public void ReadFrom(Func<byte[], AknowledgeStatus> read)
    {
        var consumer = new EventingBasicConsumer(Channel);
        consumer.Received += (sender, e) =>
        {
            try
            {
                // Tags is replaced on each delivery for the callback to read; it is an empty
                // dictionary, not null, when the message has no headers.
                Tags = e.BasicProperties.Headers ?? new Dictionary<string, object>();
                if (read(e.Body.ToArray()) == AknowledgeStatus.Success)
                {
                    Channel.BasicAck(e.DeliveryTag, false);
                    return;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }

            // A Failure result or any exception reaches this line, and the message is rejected
            // without requeue, so it is not retried.
            Channel.BasicReject(e.DeliveryTag, requeue: false);
        };
        // autoAck is false, so each delivery stays unacknowledged until the handler acks or
        // rejects it.
        Channel.BasicConsume(ReadFromQueueName, false, consumer);
    }
}

public class MqWriter : MqEndPoint
{
    public MqWriter(MqSettings settings) : base(settings)
    {
        WriteToExchangeName = settings.WriteToExchangeName;
    }

    public string WriteToExchangeName { get; }

    public void WriteTags(IDictionary<string, object> tags)
    {
        Tags = tags;
    }

    public void WriteTo(byte[] body, IDictionary<string, object> tags)
    {
        var properties = Channel.CreateBasicProperties();
        properties.Headers = tags;
        // With an empty routing key, which queues receive the message depends on their bindings to
        // the exchange.
        Channel.BasicPublish(WriteToExchangeName, "", properties, body);
    }
}
