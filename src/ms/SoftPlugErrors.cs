/*
 * Holds the prefixes that SoftPlugHelper's trace lines start with, as string constants whose value
 * is the constant's own name plus one trailing space. Because of that space, prefixes can be
 * joined without a separator. The lifetime tests expect the text SOFTPLUG_ERR_411 SOFTPLUG_ERR_407
 * Instances: 2, where the doubled space before Instances is the prefix's own space followed by the
 * space that starts the text after it.
 */
namespace ms
{
    /// <summary>
    /// Message table of SoftPlugHelper's trace lines. Each message is named by its code alone, so
    /// each value is its own code and a space.
    /// </summary>
    internal static class SoftPlugErrors
    {
        /// <summary>
        /// The codes are not contiguous: 028–030, 041, 048–049, 055–066, 068–075 and 405–421 exist,
        /// 43 in all, and naming a missing one such as 067 fails to compile.
        /// </summary>
        public const string SOFTPLUG_ERR_028 = "SOFTPLUG_ERR_028 ";
        public const string SOFTPLUG_ERR_029 = "SOFTPLUG_ERR_029 ";
        public const string SOFTPLUG_ERR_030 = "SOFTPLUG_ERR_030 ";
        public const string SOFTPLUG_ERR_041 = "SOFTPLUG_ERR_041 ";
        public const string SOFTPLUG_ERR_048 = "SOFTPLUG_ERR_048 ";
        public const string SOFTPLUG_ERR_049 = "SOFTPLUG_ERR_049 ";
        public const string SOFTPLUG_ERR_055 = "SOFTPLUG_ERR_055 ";
        public const string SOFTPLUG_ERR_056 = "SOFTPLUG_ERR_056 ";
        public const string SOFTPLUG_ERR_057 = "SOFTPLUG_ERR_057 ";
        public const string SOFTPLUG_ERR_058 = "SOFTPLUG_ERR_058 ";
        public const string SOFTPLUG_ERR_059 = "SOFTPLUG_ERR_059 ";
        public const string SOFTPLUG_ERR_060 = "SOFTPLUG_ERR_060 ";
        public const string SOFTPLUG_ERR_061 = "SOFTPLUG_ERR_061 ";
        public const string SOFTPLUG_ERR_062 = "SOFTPLUG_ERR_062 ";
        public const string SOFTPLUG_ERR_063 = "SOFTPLUG_ERR_063 ";
        public const string SOFTPLUG_ERR_064 = "SOFTPLUG_ERR_064 ";
        public const string SOFTPLUG_ERR_065 = "SOFTPLUG_ERR_065 ";
        public const string SOFTPLUG_ERR_066 = "SOFTPLUG_ERR_066 ";
        public const string SOFTPLUG_ERR_068 = "SOFTPLUG_ERR_068 ";
        public const string SOFTPLUG_ERR_069 = "SOFTPLUG_ERR_069 ";
        public const string SOFTPLUG_ERR_070 = "SOFTPLUG_ERR_070 ";
        public const string SOFTPLUG_ERR_071 = "SOFTPLUG_ERR_071 ";
        public const string SOFTPLUG_ERR_072 = "SOFTPLUG_ERR_072 ";
        public const string SOFTPLUG_ERR_073 = "SOFTPLUG_ERR_073 ";
        public const string SOFTPLUG_ERR_074 = "SOFTPLUG_ERR_074 ";
        public const string SOFTPLUG_ERR_075 = "SOFTPLUG_ERR_075 ";
        /// <summary>
        /// As const fields, these values are copied into each use at compile time, so changing a
        /// value changes the emitted text of every trace line that uses it.
        /// </summary>
        public const string SOFTPLUG_ERR_405 = "SOFTPLUG_ERR_405 ";
        public const string SOFTPLUG_ERR_406 = "SOFTPLUG_ERR_406 ";
        public const string SOFTPLUG_ERR_407 = "SOFTPLUG_ERR_407 ";
        public const string SOFTPLUG_ERR_408 = "SOFTPLUG_ERR_408 ";
        public const string SOFTPLUG_ERR_409 = "SOFTPLUG_ERR_409 ";
        public const string SOFTPLUG_ERR_410 = "SOFTPLUG_ERR_410 ";
        /// <summary>
        /// In the usage-count lines the lifetime tests check, this prefix comes first, paired with
        /// 407 or 409.
        /// </summary>
        public const string SOFTPLUG_ERR_411 = "SOFTPLUG_ERR_411 ";
        public const string SOFTPLUG_ERR_412 = "SOFTPLUG_ERR_412 ";
        public const string SOFTPLUG_ERR_413 = "SOFTPLUG_ERR_413 ";
        public const string SOFTPLUG_ERR_414 = "SOFTPLUG_ERR_414 ";
        public const string SOFTPLUG_ERR_415 = "SOFTPLUG_ERR_415 ";
        public const string SOFTPLUG_ERR_416 = "SOFTPLUG_ERR_416 ";
        public const string SOFTPLUG_ERR_417 = "SOFTPLUG_ERR_417 ";
        public const string SOFTPLUG_ERR_418 = "SOFTPLUG_ERR_418 ";
        public const string SOFTPLUG_ERR_419 = "SOFTPLUG_ERR_419 ";
        public const string SOFTPLUG_ERR_420 = "SOFTPLUG_ERR_420 ";
        public const string SOFTPLUG_ERR_421 = "SOFTPLUG_ERR_421 ";
    }
}
