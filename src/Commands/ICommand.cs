/*
 * Marks the command types the data context queues for execution.
 */
namespace SmartContainer.Commands
{
    public interface ICommand
    {
    }
}
