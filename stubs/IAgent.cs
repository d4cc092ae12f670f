// Stands in for the agent SDK's interface of the agent, which the agent hands to each plug-in it constructs.
namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
    }
}
