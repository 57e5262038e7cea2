using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[Collection("Ventana")]
public sealed class CheckerTests
{
    [Fact]
    public void WindowOpensShowingTheVersion()
    {
        Window.Run(window =>
        {
            Assert.Contains(Window.All(window), control => control is Label && control.Text == "Versión 1.0.0");
            Assert.Contains(Window.All(window), control => control is Label && control.Text == "Checker");
            Assert.True(Window.Get<TextBox>(window, "username").Visible && Window.Get<TextBox>(window, "password").Visible);
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void SignInListsTheCardsOfTheAccountPacks()
    {
        Window.Run(async window =>
        {
            await Window.SignIn(window, "ana", "prueba123");
            Assert.Equal("Ana Prueba · 4 tarjetas de tus packs.", Window.Get<Label>(window, "status").Text);
            var cards = Window.Get<ComboBox>(window, "scenarios").Items.Cast<object>().Select(card => card.ToString()).ToArray();
            Assert.Equal("Pack semanal · Visa · 4242 4242 4242 4242 · Vence 12/34 · CVC 123", cards[0]);
            Assert.DoesNotContain(cards, card => card.Contains("Monedero"));
            Assert.True(Window.Get<Button>(window, "logout").Visible);
        });
    }

    [Fact]
    public void SignInRefusesEmptyFieldsAndAWrongPassword()
    {
        Window.Run(async window =>
        {
            await Window.SignIn(window, " ", "prueba123");
            Assert.Equal("Escribe tu usuario y contraseña.", Window.Get<Label>(window, "status").Text);
            await Window.SignIn(window, "ana", "otra");
            Assert.Equal("Usuario o contraseña incorrectos.", Window.Get<Label>(window, "status").Text);
            Assert.True(Window.Get<Button>(window, "login").Enabled);
            Assert.Empty(Window.Get<ComboBox>(window, "scenarios").Items);
        });
    }

    [Fact]
    public void AccountWithoutCardsIsToldSo()
    {
        Window.Run(async window =>
        {
            await Window.SignIn(window, "luis", "prueba456");
            Assert.Equal("Luis Prueba · Aún no tienes tarjetas en tus packs.", Window.Get<Label>(window, "status").Text);
            Assert.False(Window.Get<Button>(window, "simulate").Enabled);
        });
    }

    [Fact]
    public void ChosenCardShowsItsSimulatedResult()
    {
        Window.Run(async window =>
        {
            await Window.SignIn(window, "ana", "prueba123");
            Window.Get<ComboBox>(window, "scenarios").SelectedIndex = 1;
            var result = Window.Get<Label>(window, "result");
            Window.Get<Button>(window, "simulate").PerformClick();
            await Window.Until(() => result.Text.StartsWith("Resultado"));
            Assert.Equal("Resultado simulado: Rechazado" + Environment.NewLine + "El pago se rechazaría con el código insufficient_funds.", result.Text);
        });
    }

    [Fact]
    public void SignOutEndsTheSession()
    {
        Window.Run(async window =>
        {
            await Window.SignIn(window, "ana", "prueba123");
            var web = Window.Get<HttpClient>(window, "web");
            var handler = (HttpClientHandler)typeof(HttpMessageInvoker).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(field => field.FieldType == typeof(HttpMessageHandler)).GetValue(web);
            var session = handler.CookieContainer.GetCookieHeader(new Uri(Site.Url));
            Assert.StartsWith("session=", session);
            var status = Window.Get<Label>(window, "status");
            Window.Get<Button>(window, "logout").PerformClick();
            await Window.Until(() => status.Text == "Sesión cerrada.");
            Assert.Empty(Window.Get<ComboBox>(window, "scenarios").Items);
            using (var http = new HttpClient(new HttpClientHandler { UseCookies = false }))
            {
                http.DefaultRequestHeaders.Add("Cookie", session);
                Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(Site.Url + "/api/weekly")).StatusCode);
            }
        });
    }
}
