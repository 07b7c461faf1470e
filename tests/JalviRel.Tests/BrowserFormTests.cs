using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static JalviRel.Tests.Harness;

namespace JalviRel.Tests
{
    public class BrowserFormTests
    {
        [Fact]
        public void AddressBarOpensHttpAddressesAndRefusesOthers()
        {
            Browse(async (site, form, web) =>
            {
                Press(form, Keys.Control | Keys.L);
                TextBox address = Address(form);
                Assert.Equal(site.Root, address.Text);
                address.Text = " " + site.Root.ToUpperInvariant() + "two ";
                Button(form, "Открыть адрес").PerformClick();
                await Until(() => web.Source.AbsolutePath == "/two");
                address.Text = "ftp://127.0.0.1/";
                Assert.Equal("Введите адрес HTTP или HTTPS.", Dialog(() => Button(form, "Открыть адрес").PerformClick()));
                Assert.Equal(site.Root + "two", web.Source.AbsoluteUri);
            });
        }

        [Fact]
        public void BackAndReloadButtons()
        {
            Browse(async (site, form, web) =>
            {
                web.CoreWebView2.Navigate(site.Root + "two");
                await Until(() => web.Source.AbsolutePath == "/two");
                Press(form, Keys.Control | Keys.L);
                Button(form, "Обновить страницу").PerformClick();
                await Until(() => site.Paths.Count(path => path == "/two") == 2);
                Button(form, "Назад").PerformClick();
                await Until(() => web.Source.AbsoluteUri == site.Root);
            });
        }

        [Fact]
        public void StarSavesAndClearsTheStartPageOrShowsWhyItCannot()
        {
            Browse((site, form, web) =>
            {
                Press(form, Keys.Control | Keys.L);
                BrowserIcon star = Button(form, "Сделать страницу стартовой");
                Assert.False(star.Selected);
                star.PerformClick();
                Assert.Equal(site.Root, Program.ReadFavorite(Program.Data));
                Assert.True(star.Selected);
                Assert.Equal("Убрать стартовую страницу", star.AccessibleName);
                star.PerformClick();
                Assert.Null(Program.ReadFavorite(Program.Data));
                Assert.False(star.Selected);
                Directory.CreateDirectory(Path.Combine(Program.Data, "favorite.txt"));
                Assert.Equal("Не удалось сохранить стартовую страницу.", Dialog(() => star.PerformClick()));
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void HideButtonEscAndF11()
        {
            Browse((site, form, web) =>
            {
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);
                Press(form, Keys.F11);
                Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
                Assert.NotEqual(Screen.FromControl(form).Bounds, form.Bounds);
                Press(form, Keys.F11);
                Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);
                Press(form, Keys.Control | Keys.L);
                Assert.True(Toolbar(form).Visible);
                Press(form, Keys.Escape);
                Assert.False(Toolbar(form).Visible);
                Press(form, Keys.Control | Keys.L);
                Button(form, "Свернуть адресную строку").PerformClick();
                Assert.False(Toolbar(form).Visible);
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void NewWindowLinksOpenInPlaceAndOtherSchemesAreCancelled()
        {
            Browse(async (site, form, web) =>
            {
                Click(web, "Файл");
                Assert.Equal(site.Root, web.Source.AbsoluteUri);
                Click(web, "Два");
                await Until(() => web.Source.AbsolutePath == "/two");
            });
        }
    }
}
