/*
 * Checks ContentFilter's static methods: what ContainsBlockedContent blocks, which reason string
 * it reports, and that it gives a null reason when it lets text through. It also checks
 * CensorProfanity's masking and that words and domains added at run time are blocked afterwards.
 */
using RetroChatClient;
using Xunit;

namespace RetroChatClient.Tests
{
    public class ContentFilterTests
    {
        /// <summary>
        /// The cases cover a plain listed word, a digit standing for a letter, a listed word inside
        /// a longer word, and an adult domain inside a URL.
        /// </summary>
        [Theory]
        [InlineData("well shit happens", "Message contains profanity")]
        [InlineData("sh1t", "Message contains profanity")]
        [InlineData("bullshitter", "Message contains profanity")]
        [InlineData("look at https://www.pornhub.com/x", "Message contains blocked link")]
        public void BlocksProfanityLeetspeakLongerWordsAndAdultLinks(string message, string expectedReason)
        {
            string reason;
            Assert.True(ContentFilter.ContainsBlockedContent(message, out reason));
            Assert.Equal(expectedReason, reason);
        }

        /// <summary>
        /// The second case holds words that contain other short words inside them, and it must
        /// still pass; an empty string also passes.
        /// </summary>
        [Theory]
        [InlineData("hello there, how are you today?")]
        [InlineData("the class passed an empty temperature check")]
        [InlineData("")]
        public void LetsCleanAndEmptyMessagesThrough(string message)
        {
            string reason;
            Assert.False(ContentFilter.ContainsBlockedContent(message, out reason));
            Assert.Null(reason);
        }

        [Fact]
        public void CensorProfanityKeepsFirstLetterOfListedWords()
        {
            // Five letters become the first letter plus four stars, "b****"; the words around it
            // stay as they are.
            Assert.Equal("you b**** go away", ContentFilter.CensorProfanity("you bitch go away"));
        }

        [Fact]
        public void AddedWordsAndDomainsAreBlocked()
        {
            string reason;
            // Shows that neither term is blocked before it is added. The additions are static, so
            // they stay in force for later tests in the same process.
            Assert.False(ContentFilter.ContainsBlockedContent("zorblax at http://zorbsite.example", out reason));

            ContentFilter.AddProfanity("zorblax");
            Assert.True(ContentFilter.ContainsBlockedContent("you zorblax", out reason));
            Assert.Equal("Message contains profanity", reason);

            ContentFilter.AddAdultDomain("zorbsite");
            Assert.True(ContentFilter.ContainsBlockedContent("see http://zorbsite.example", out reason));
            Assert.Equal("Message contains blocked link", reason);
        }
    }
}
