/*
 * Holds compile-time constants for the product's display names, its edition tiers, and its version
 * and build numbers. Because they are const fields, each value is copied into every assembly that
 * reads it, so a changed value takes effect there only after that assembly is rebuilt.
 */
using System;
using System.Runtime.CompilerServices;

namespace RennoLix.Internal
{
    public static class RTX64Version
    {
        public const string _COPYRIGHT  = "Copyright © 2010-2026 RennoLix, Inc.";
        public const string _COMPANY_NAME = "RennoLix, Inc.";

        /// <summary>
        /// These are the base, SDK and evaluation names. The edition names further down are built
        /// by adding a runtime or SDK-with-runtime suffix to the base name.
        /// </summary>
        public const string _PRODUCT_NAME = "RTX64 4.5";
        public const string _PRODUCT_NAME_SDK = "RTX64 4.5 SDK";
        public const string _PRODUCT_NAME_EVALUATION = "RTX64 4.5 Evaluation";

        public const string _RTNAL_PRODUCT_NAME_FULL = "RTX64 4.5 Network Abstraction Layer";

        public const string _NAME_SOLO = "Solo";
        public const string _NAME_ENTRY = "Entry";
        public const string _NAME_BASIC = "Basic";
        public const string _NAME_PROFESSIONAL = "Professional";
        public const string _NAME_PREMIUM = "Premium";
        public const string _NAME_ULTIMATE = "Ultimate";

        public const string _PRODUCT_NAME_FULL = "RTX64 4.5";

        /// <summary>
        /// There is one value per edition tier, listed in the same tier order as the names above.
        /// The type codes below keep that order too.
        /// </summary>
        public const int _NUM_RTX_PROC_SOLO = 1;
        public const int _NUM_RTX_PROC_ENTRY = 2;
        public const int _NUM_RTX_PROC_BASIC = 3;
        public const int _NUM_RTX_PROC_PROFESSIONAL = 7;
        public const int _NUM_RTX_PROC_PREMIUM = 15;
        public const int _NUM_RTX_PROC_ULTIMATE = 63;

        /// <summary>
        /// Type codes run consecutively from 1 to 6 in tier order, with no code 0.
        /// </summary>
        public const int _PRODUCT_TYPE_SOLO = 1;
        public const int _PRODUCT_TYPE_ENTRY = 2;
        public const int _PRODUCT_TYPE_BASIC = 3;
        public const int _PRODUCT_TYPE_PROFESSIONAL = 4;
        public const int _PRODUCT_TYPE_PREMIUM = 5;
        public const int _PRODUCT_TYPE_ULTIMATE = 6;

        // runtime
        public const string _RUNTIME_NAME_SOLO = "Runtime Solo";
        public const string _RUNTIME_NAME_ENTRY = "Runtime Entry";
        public const string _RUNTIME_NAME_BASIC = "Runtime Basic";
        public const string _RUNTIME_NAME_PROFESSIONAL = "Runtime Professional";
        public const string _RUNTIME_NAME_PREMIUM = "Runtime Premium";
        public const string _RUNTIME_NAME_ULTIMATE = "Runtime Ultimate";

        /// <summary>
        /// Each edition name is the base product name followed by the matching runtime name above.
        /// These strings are written out by hand, so the two groups must be edited together.
        /// </summary>
        public const string _PRODUCT_NAME_SOLO = "RTX64 4.5 Runtime Solo";
        public const string _PRODUCT_NAME_ENTRY = "RTX64 4.5 Runtime Entry";
        public const string _PRODUCT_NAME_BASIC = "RTX64 4.5 Runtime Basic";
        public const string _PRODUCT_NAME_PROFESSIONAL = "RTX64 4.5 Runtime Professional";
        public const string _PRODUCT_NAME_PREMIUM = "RTX64 4.5 Runtime Premium";
        public const string _PRODUCT_NAME_ULTIMATE = "RTX64 4.5 Runtime Ultimate";

        // SDK + runtime
        public const string _PRODUCT_NAME_SDK_SOLO = "RTX64 4.5 SDK with Runtime Solo";
        public const string _PRODUCT_NAME_SDK_ENTRY = "RTX64 4.5 SDK with Runtime Entry";
        public const string _PRODUCT_NAME_SDK_BASIC = "RTX64 4.5 SDK with Runtime Basic";
        public const string _PRODUCT_NAME_SDK_PROFESSIONAL = "RTX64 4.5 SDK with Runtime Professional";
        public const string _PRODUCT_NAME_SDK_PREMIUM = "RTX64 4.5 SDK with Runtime Premium";
        public const string _PRODUCT_NAME_SDK_ULTIMATE = "RTX64 4.5 SDK with Runtime Ultimate";

        public const string RTXTCPIP_WSASTARTUP_DESCRIPTION = "RennoLix, Inc.TCP/IP Winsock2 Version 4.5.5.";

        public const string _RTX64_BANNER = "RennoLix RTX64 4.5";

        public const string _RUNTIME_PIECE = "RennoLix RTX64 4.5 Runtime";

        /// <summary>
        /// The numeric version parts and the build number are repeated as strings below. The string
        /// forms are not derived from these values, so a version change must update both.
        /// </summary>
        public const int RTX64_MAJOR = 4;
        public const int RTX64_MINOR = 5;
        public const int RTX64_FIXNO = 5;

        /// <summary>
        /// These two string forms end with a period, unlike the general version string that follows
        /// them.
        /// </summary>
        public const string _PRODUCT_VERSION_STR = "Version 4.5.5.";
        public const string _VERSION_AS_STR = "4.5.5.";

        // for some Nevada resources
        public const string _GENERAL_VERSION_AS_STR = "4.5.5";

        public const string _COMPANY_NAME_LICENSE = "RennoLix";

        public const string _PRODUCT_NAME_LICENSE = "RTX64";

        public const int RTX64_BUILD = 7468;
        public const string RTX64_BUILD_STR = "7468";

        /// <summary>
        /// Joins the major, minor, fix and build numbers with periods. It is written out by hand
        /// rather than built from the constants above.
        /// </summary>
        public const string Assembly_STR = "4.5.5.7468";
    }
}
