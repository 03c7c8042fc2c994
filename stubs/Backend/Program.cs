// Stand-in for the platform's backend (see BackendStore.cs): only the routes the client calls,
// web JSON, errors as { "code", "error" } with a 4xx status.
// Run: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5188
using Jalnetia.Network.LegendPlatform.Backend;

var store = BackendStore.FromSeedFile(Path.Combine(AppContext.BaseDirectory, "seed.json"));
BackendApp.Create(args, store).Run();

namespace Jalnetia.Network.LegendPlatform.Backend
{
    public static class BackendApp
    {
        public static WebApplication Create(string[] args, BackendStore store)
        {
            var app = WebApplication.CreateBuilder(args).Build();

            app.MapPost("api/account/sms/send", (SmsRequest body) => Reply(() =>
            {
                store.SendSmsCode(body.PhoneNumber);
                return new { };
            }));
            app.MapPost("api/account/register", (AuthRequest body) =>
                Reply(() => store.Register(body.Username, body.Password, body.SecondaryPassword, body.SmsCode, body.Remember)));
            app.MapPost("api/account/login", (AuthRequest body) =>
                Reply(() => store.Login(body.Username, body.Password, body.SecondaryPassword, body.Remember)));
            app.MapPut("api/account/password/reset", (PasswordRequest body) => Reply(() =>
            {
                store.ResetPassword(body.Username, body.SecondaryPassword, body.NewPassword);
                return new { };
            }));
            app.MapPost("api/account/logout", (HttpRequest request) => Reply(() =>
            {
                store.Logout(Token(request));
                return new { };
            }));
            app.MapGet("api/account/me", (HttpRequest request) => Reply(() => store.Me(Token(request))));
            app.MapPut("api/account/password", (HttpRequest request, PasswordRequest body) => Reply(() =>
            {
                store.ChangePassword(Token(request), body.CurrentPassword, body.SecondaryPassword, body.NewPassword);
                return new { };
            }));
            app.MapPut("api/account/favorites/{gameId:guid}", (HttpRequest request, Guid gameId, FavoriteRequest body) =>
                Reply(() => store.SetFavorite(Token(request), gameId, body.Favorite)));
            app.MapPost("api/account/wallet/purchase", (HttpRequest request, PurchaseRequest body) =>
                Reply(() => store.Purchase(Token(request), body.ProductKey, body.BindingId)));
            app.MapPost("api/account/cdkeys/redeem", (HttpRequest request, RedeemRequest body) =>
                Reply(() => store.RedeemCdKey(Token(request), body.Code)));
            app.MapGet("api/account/game-bindings", (HttpRequest request) => Reply(() => store.GameBindings(Token(request))));
            app.MapPost("api/account/game-bindings/{id:guid}/transfer", (HttpRequest request, Guid id) =>
                Reply(() => store.RequestTransfer(Token(request), id)));
            app.MapGet("api/client/catalog", () => Results.Json(store.Catalog));
            app.MapGet("api/client/update", () => Results.Json(store.Update));
            return app;
        }

        private static IResult Reply(Func<object> action)
        {
            try
            {
                return Results.Json(action());
            }
            catch (BackendError error) when (error.Error is null)
            {
                return Results.StatusCode(error.Status);
            }
            catch (BackendError error)
            {
                return Results.Json(new { code = error.Code, error = error.Error }, statusCode: error.Status);
            }
        }

        private static string? Token(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        }
    }

    public sealed record SmsRequest(string? PhoneNumber);
    public sealed record AuthRequest(string? Username, string? Password, string? SecondaryPassword, string? SmsCode, bool Remember);
    public sealed record PasswordRequest(string? Username, string? CurrentPassword, string? SecondaryPassword, string? NewPassword);
    public sealed record FavoriteRequest(bool Favorite);
    public sealed record PurchaseRequest(string? ProductKey, Guid? BindingId);
    public sealed record RedeemRequest(string? Code);
}
