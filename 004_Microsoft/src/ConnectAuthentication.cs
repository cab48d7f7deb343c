/*
 * Runs a version handshake for new connections: the server sends an empty challenge, the client
 * answers with its build string followed by a boolean, and the server accepts the connection only
 * when that string equals its own. Otherwise the server rejects the connection and sends its own
 * string as the payload. On rejection the client reads that string back, logs both versions, hides
 * the joining UI and shows an incompatible-versions prompt.
 */
using UnityEngine;
using HawkNetworking;
using System;

public class ConnectAuthentication : IHawkAuthenticator
{
	private const string BuildVersion = "EARLYACCESS-0.9.6.5-7b67a5e88b";

	/// <summary>
	/// One writer and one reader are shared by every call, so each method seeks them back to zero
	/// before use.
	/// </summary>
	HawkNetWriter writer = new HawkNetWriter();
	HawkNetReader reader = new HawkNetReader();

	public void ServerIssueChallenge(HawkNetworkManager networkManager, HawkConnection player, Action<HawkConnection, ArraySegment<byte>> issueChallenge)
	{
		writer.SeekZero();
		issueChallenge(player, default);
	}

	public void ClientHandleChallenge(HawkNetworkManager networkManager, HawkConnection server, ArraySegment<byte> data, Action<ArraySegment<byte>> handleChallenge)
	{
		writer.SeekZero();
		writer.Write(BuildVersion);
		// Written after the build string, and the server reads both back in this same order.
		writer.Write(false);
		handleChallenge(writer.AsArraySegment());
	}

	public void ServerVerifyChallengeResponse(HawkNetworkManager networkManager, HawkConnection player, ArraySegment<byte> data, Action<HawkConnection> authUser, Action<HawkConnection, ArraySegment<byte>> rejectUser)
	{
		reader.SeekZero();
		reader.Replace(data.Array, data.Count);
		string version = reader.ReadString();
		bool ready = reader.ReadBoolean();

		writer.SeekZero();
		// Plain string equality, so any difference in characters or case rejects the player.
		if (version == BuildVersion)
		{
			authUser(player);
		}
		else
		{
			// The rejection carries the server's own string, so the client can log both versions
			// side by side.
			writer.Write(BuildVersion);
			rejectUser(player, writer.AsArraySegment());
		}
	}

	public void ClientHandleReject(HawkNetworkManager networkManager, HawkConnection server, ArraySegment<byte> rejectReason)
	{
		reader.SeekZero();
		reader.Replace(rejectReason.Array, rejectReason.Count);
		string version = reader.ReadString();

		Debug.LogWarning($"Authentication Failed - Wrong version: Theirs: {version} Mine: {BuildVersion}");

		UnitySingleton<UIPromptsCanvas>.Instance?.HideJoiningUI();

		WobblyNetworkErrorData errorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
		// The prompt appears only when error data exists, but the joining UI above is hidden
		// either way.
		if (errorData)
		{
			UnitySingleton<UIPromptsCanvas>.Instance?.ShowGenericPrompt(errorData.incompatibleVersionsError.title.GetLocalizedString(), errorData.incompatibleVersionsError.description.GetLocalizedString(), new PromptButtonAction(errorData.ui_ok.GetLocalizedString(), null));
		}
	}
}
