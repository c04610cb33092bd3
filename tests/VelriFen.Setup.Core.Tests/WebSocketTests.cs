namespace VelriFen.Setup.Core.Tests;

// OBS WebSocket.
public class WebSocketTests
{
    [Fact]
    public void IdentifyCarriesTheAuthenticationOnlyWhenThereIsOne()
    {
        Assert.Equal("{\"op\":1,\"d\":{\"rpcVersion\":1,\"eventSubscriptions\":64}}",
            ObsWebSocketAuth.IdentifyMessage(null, ObsWebSocketAuth.OutputEvents));
        Assert.Contains("\"authentication\":\"a\\u0022b\"", ObsWebSocketAuth.IdentifyMessage("a\"b", 0));
    }

    [Fact]
    public void AuthenticationHashesPasswordSaltThenChallenge()
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        string B64(string text) => Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)));
        Assert.Equal(B64(B64("pwsalt") + "chal"), ObsWebSocketAuth.MakeAuthentication("pw", "salt", "chal"));
    }

    [Fact]
    public void HelloNeedsAPasswordUnlessItSaysOtherwise()
    {
        Assert.False(ObsWebSocketAuth.HelloNeedsPassword("{\"op\":0,\"d\":{\"rpcVersion\":1}}"));
        Assert.True(ObsWebSocketAuth.HelloNeedsPassword("{\"op\":0,\"d\":{\"authentication\":{\"salt\":\"s\"}}}"));
        Assert.True(ObsWebSocketAuth.HelloNeedsPassword("not json"));
        Assert.True(ObsWebSocketAuth.HelloNeedsPassword("{\"op\":0}"));
    }

    [Fact]
    public void SavePressesAreDebounced()
    {
        Assert.True(ReplayListen.ShouldFire(true, false, 0, 5));
        Assert.False(ReplayListen.ShouldFire(true, false, 10_000, 11_400));
        Assert.True(ReplayListen.ShouldFire(true, false, 10_000, 11_500));
        Assert.False(ReplayListen.ShouldFire(true, true, 0, 5));
        Assert.Equal("{\"op\":6,\"d\":{\"requestType\":\"SaveReplayBuffer\",\"requestId\":\"a\\u0022\"}}", ReplayListen.SaveRequest("a\""));
    }

    [Fact]
    public void SavedEventGivesThePathOnlyForTheRealEvent()
    {
        const string saved = "{\"op\":5,\"d\":{\"eventType\":\"ReplayBufferSaved\",\"eventData\":{\"savedReplayPath\":\"C:/Clips/Replay.mp4\"}}}";
        Assert.Equal("C:/Clips/Replay.mp4", ReplaySaved.TryPath(saved));
        Assert.Null(ReplaySaved.TryPath(saved.Replace("\"op\":5", "\"op\":7")));
        Assert.Null(ReplaySaved.TryPath(saved.Replace("C:/Clips/Replay.mp4", " ")));
        Assert.Null(ReplaySaved.TryPath("{"));
    }

    [Fact]
    public void BufferStatusReadsOutputActive()
    {
        Assert.True(ReplayBufferStatus.ReadOutputActive("{\"requestType\":\"GetReplayBufferStatus\",\"responseData\":{\"outputActive\": true}}"));
        Assert.False(ReplayBufferStatus.ReadOutputActive("{\"requestType\":\"GetReplayBufferStatus\",\"outputActive\":false}"));
        Assert.Null(ReplayBufferStatus.ReadOutputActive("{\"requestType\":\"GetStats\",\"outputActive\":true}"));
    }

    [Fact]
    public void SocketLogBacksOffToFiveSeconds()
    {
        Assert.Equal(new[] { 1000, 1000, 2000, 4000, 5000, 5000 }, new[] { -1, 0, 1, 2, 3, 9 }.Select(SocketLog.DelayMilliseconds));
        Assert.Equal("websocket: connect failed port 4455", SocketLog.Failed(4455));
    }

    [Fact]
    public void ObsWatchOffersRestartOnlyAfterObsWentAway()
    {
        Assert.True(ObsWatch.ShouldOfferRestart(true, false, false));
        Assert.False(ObsWatch.ShouldOfferRestart(false, false, false));
        Assert.False(ObsWatch.ShouldOfferRestart(true, false, true));
    }
}
