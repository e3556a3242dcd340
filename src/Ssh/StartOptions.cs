using System;
using System.Linq;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Iris process arguments.
    /// </summary>
    public class StartOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StartOptions"/> class.
        /// </summary>
        public StartOptions()
        {
            // Keeps only the first group of the GUID's dashed form, which is eight hex characters.
            // This makes the Id short but less unique than the full GUID.
            Id = Guid.NewGuid().ToString().Split(new[] {'-'}).First();
            // Uses local time, not UTC, so the formatted value follows the machine's time zone.
            DateTime = System.DateTime.Now;
        }

        /// <summary>
        /// Gets the default.
        /// </summary>
        /// <value>The default.</value>
        public static StartOptions Default => new StartOptions();

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the date time.
        /// </summary>
        /// <value>The date time.</value>
        public System.DateTime DateTime { get; set; }

        /// <summary>
        /// Gets the formatted date time.
        /// </summary>
        /// <returns>The formatted date time.</returns>
        public string GetFormattedDateTime() => DateTime.ToString("yyyy-MM-dd__HH-mm-ss");

        /// <summary>
        /// Ins the args.
        /// </summary>
        /// <returns>The args.</returns>
        public string[] ToArgs()
        {
            // The date pattern uses hyphens and a double underscore with no spaces or colons, so
            // each argument stays a single token.
            return new[]
            {
                $"-processId={Id}",
                $"-dateTime={GetFormattedDateTime()}"
            };
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString() => $"{Id} {GetFormattedDateTime()}";
    }
}
