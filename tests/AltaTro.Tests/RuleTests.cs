/*
 * Tests of small rules: the Combinations extension, the cadastre, address and storey-code data
 * classes, the spec that CompUnits.GetExtDef gives each ParamType, and the warnings that
 * IgnoreSpecificWarnings deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AltaTro;
using Autodesk.Revit.DB;
using Xunit;

namespace AltaTro.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Combinations_InIndexOrder_NoneForTooMany_OneEmptyForZero()
        {
            var items = new[] { "a", "b", "c", "d" };
            // Four items taken two at a time give six combinations, in index order.
            Assert.Equal(new[] { "ab", "ac", "ad", "bc", "bd", "cd" }, items.Combinations(2).Select(c => string.Concat(c)));
            // Asking for more items than there are gives no combinations, while zero gives a
            // single empty one.
            Assert.Empty(items.Combinations(5));
            Assert.Empty(Assert.Single(items.Combinations(0)));
        }

        [Fact]
        public void SiteNumberData_NeedsFourDigitKommuneAndAllParts()
        {
            var s = new SiteNumberData();
            Assert.False(s.IsValid);
            s.Part1 = "0301";
            // Part4 and Part5 are not set, so they default to 0 and give the "/0/0" tail.
            s.Part2 = 12;
            s.Part3 = 34;
            Assert.True(s.IsValid);
            Assert.Equal("0301-12/34/0/0", s.Combined);

            // Three digits, five digits, and a letter among the digits each fail the kommune
            // check.
            foreach (var bad in new[] { "301", "03011", "03a1" })
            {
                s.Part1 = bad;
                Assert.False(s.KommuneCheck);
                Assert.False(s.IsValid);
            }
            s.Part1 = "0301";
            // Part4 is nullable, and null makes the number invalid.
            s.Part4 = null;
            Assert.False(s.IsValid);
        }

        [Fact]
        public void AddressData_JoinsNumberAndLetter_AndIsValidWithAnyPart()
        {
            var a = new AddressData();
            var changed = new List<string>();
            a.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Assert.False(a.IsValid);

            // A single filled part is enough to make the address valid, and setting it raises
            // PropertyChanged for IsValid.
            a.Part3 = "A";
            Assert.True(a.IsValid);
            Assert.Contains("IsValid", changed);
            a.Part1 = "Storgata";
            a.Part2 = "8";
            // The street and number are joined by a space, and the letter follows the number with
            // no space.
            Assert.Equal("Storgata 8A", a.Combined);
        }

        [Fact]
        public void LevelData_StoreyCodeIsHKLOrUAndTwoDigits()
        {
            var l = new LevelData("Level 1", 0);
            var changed = new List<string>();
            l.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // A new level with no storey code is marked bad.
            Assert.True(l.IsEtasjeNumBad);
            foreach (var good in new[] { "H01", "K02", "L10", "U99" })
            {
                l.EtasjeNum = good;
                Assert.False(l.IsEtasjeNumBad);
            }
            // A lowercase letter, a single digit, and a letter outside H, K, L and U are each
            // rejected.
            foreach (var bad in new[] { "h01", "H1", "X01" })
            {
                l.EtasjeNum = bad;
                Assert.True(l.IsEtasjeNumBad);
            }
            Assert.Contains("IsEtasjeNumBad", changed);
        }

        [Fact]
        public void GetExtDef_GivesTheSpecOfEachParamType()
        {
            var id = Guid.NewGuid();
            var def = CompUnits.GetExtDef(id, "NK_Test");
            // With no ParamType given, the definition uses the string spec.
            Assert.Equal(("NK_Test", id, "autodesk.spec:spec.string-2.0.0"), (def.Name, def.GUID, def.Type.TypeId));
            Assert.Equal(SpecTypeId.Area, CompUnits.GetExtDef(id, "a", ParamType.Area).Type);
            Assert.Equal(SpecTypeId.Length, CompUnits.GetExtDef(id, "l", ParamType.Length).Type);
            Assert.Equal(SpecTypeId.Angle, CompUnits.GetExtDef(id, "r", ParamType.Angle).Type);
            Assert.Equal("autodesk.spec:spec.bool-1.0.0", CompUnits.GetExtDef(id, "b", ParamType.Bool).Type.TypeId);
        }

        [Fact]
        public void IgnoreSpecificWarnings_DeletesTheFourListedWarningsOnly()
        {
            var other = new FailureMessageAccessor(new FailureDefinitionId(Guid.NewGuid()));
            // The four listed failure ids plus one failure with a random id.
            var fa = new FailuresAccessor(new[]
            {
                BuiltInFailures.InaccurateFailures.InaccurateLine,
                BuiltInFailures.InaccurateFailures.InaccurateSketchLine,
                BuiltInFailures.SiteFailures.ToposolidSlopeExceedsThreshold,
                BuiltInFailures.InaccurateFailures.InaccurateCurveBasedFamily,
            }.Select(f => new FailureMessageAccessor(f)).Append(other));

            // The preprocessor returns Continue and deletes only the four listed warnings, so only
            // the unlisted message remains.
            Assert.Equal(FailureProcessingResult.Continue, new IgnoreSpecificWarnings().PreprocessFailures(fa));
            Assert.Same(other, Assert.Single(fa.GetFailureMessages()));
        }
    }
}
