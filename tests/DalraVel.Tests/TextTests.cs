/*
 * Checks that Text.Get returns strings in the language chosen with Text.Use and returns the key
 * itself when the key is unknown. The language is shared static state, so finally sets English
 * again.
 */
using DalraVel.Core;
using Xunit;

namespace DalraVel.Tests;

public class TextTests
{
    [Fact]
    public void LooksKeysUpInTheChosenLanguageWithEnglishBehind()
    {
        try
        {
            Text.Use(AppLanguage.Italian);
            Assert.Equal("Lingua", Text.Get("settings.language"));
            Assert.Equal("Come Windows", Text.NameOf(AppLanguage.Automatic));
            Text.Use(AppLanguage.Romanian);
            Assert.Equal("Limbă", Text.Get("settings.language"));
            Assert.Equal("no.such.key", Text.Get("no.such.key"));
        }
        finally
        {
            Text.Use(AppLanguage.English);
        }
    }
}
