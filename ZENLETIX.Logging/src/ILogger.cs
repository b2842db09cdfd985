/*
 * Declares one method for handing a LogItem to a logger.
 */
namespace ZENLETIX.Logging
{
	public interface ILogger
	{
		void AddLogItem( LogItem fault );
	}
}
