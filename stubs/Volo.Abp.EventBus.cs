// Stand-in for the Volo.Abp.EventBus package: no broker runs, so published events are written to the log.
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.EventBus.Distributed;

public interface IDistributedEventBus
{
    Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
}

public class LoggingDistributedEventBus : IDistributedEventBus, ISingletonDependency
{
    private readonly ILogger<LoggingDistributedEventBus> _logger;

    public LoggingDistributedEventBus(ILogger<LoggingDistributedEventBus> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Events are only logged as JSON; ABP's distributed bus also delivers them to subscribed
    /// handlers.
    /// </summary>
    public Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class
    {
        _logger.LogInformation("Published {EventName}: {EventData}", typeof(TEvent).Name,
            JsonSerializer.Serialize(eventData));
        return Task.CompletedTask;
    }
}
