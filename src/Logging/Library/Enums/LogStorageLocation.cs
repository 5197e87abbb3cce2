using System.ComponentModel;
using System.Globalization;

namespace Logging.Library.Enums
{
    /// <summary>
    /// Where Serilog stores events, matched on Value: 0 file, 1 Seq, 2 RabbitMQ, 4 Elasticsearch.
    /// Binds from a number such as "LogConfig:Location": 2, always into a new instance.
    /// </summary>
    [TypeConverter(typeof(LogStorageLocationConverter))]
    public sealed class LogStorageLocation
    {
        public static readonly LogStorageLocation File = new(0);
        public static readonly LogStorageLocation Seq = new(1);

        public LogStorageLocation(int value) => Value = value;

        public int Value { get; }
    }

    public sealed class LogStorageLocationConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value is string text ? new LogStorageLocation(int.Parse(text, CultureInfo.InvariantCulture)) : base.ConvertFrom(context, culture, value);
    }
}
