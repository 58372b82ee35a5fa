using TelemedicineDicomListener.Services;

namespace TelemedicineDicomListener.Tests;

[Collection("cloud")]
public class ApiServiceTests(CloudFixture cloud)
{
    [Fact]
    public async Task UpdateToken_RefusesAWrongPasswordAndSignsInWithTheRightOne()
    {
        var refused = await ApiService.UpdateToken(CloudFixture.Email, "wrong");
        Assert.False(refused.Success);
        Assert.Null(ApiService.UserInfo);
        Assert.Contains("Invalid", refused.Message);

        await cloud.SignInAsync();
        Assert.Equal(CloudFixture.UserId, ApiService.UserInfo.Id);
        Assert.True(ApiService.AuthTokenExpiresAt > DateTime.UtcNow);
    }
}
