/*
 * Empty network message; serializing and deserializing write and read nothing.
 */
using HawkNetworking;

public class NewsRoundJobInformation : IHawkMessage
{
	public void Deserialize(HawkNetReader reader)
	{
	}

	public void Serialize(HawkNetWriter writer)
	{
	}
}
