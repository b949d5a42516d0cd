// Stand-in for the Volo.Abp.Guids package: a new random Guid each call.
using System;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Guids;

public interface IGuidGenerator
{
    Guid Create();
}

public class RandomGuidGenerator : IGuidGenerator, ISingletonDependency
{
    public Guid Create()
    {
        return Guid.NewGuid();
    }
}
