/*
 * Tests the CNC layer: building and parsing G-code lines, reading status reports and firmware
 * banners, PointD3D parsing, arithmetic and closeness, CNCCommand's one-way Sent and Processed
 * flags and its Text, and a controller starting on a port that does not exist. The culture test
 * changes the thread culture and restores it in finally.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using BelbeTra.CNC;
using Xunit;

namespace BelbeTra.Tests
{
    public class CNCUtilsTests
    {
        [Fact]
        public void CreateGCommand_ThenParse_GivesBackCodeAndAxes()
        {
            // A null axis is left out of the text, and the generated command ends in a newline.
            var text = CNCUtils.CreateGCommand(CNCUtils.GCodeCommands.Linear_Move, 10.5, -2, null);
            Assert.Equal("G1 X10.5 Y-2\n", text);

            var parsed = CNCUtils.ParseGCodeCommand(text);
            Assert.Equal(CNCUtils.GCodeCommands.Linear_Move, parsed.GCode);
            Assert.Equal(10.5, parsed.X);
            Assert.Equal(-2, parsed.Y);
            Assert.Null(parsed.Z);

            // Z of 1.23456 comes out as 1.235, while zeros print as a bare 0.
            Assert.Equal("G92 X0 Y0 Z1.235\n", CNCUtils.CreateGCommand(CNCUtils.GCodeCommands.Set_Position, 0, 0, 1.23456));
            // Lower-case input still parses, and the cast to int compares the code by its number,
            // 70.
            Assert.Equal(70, (int)CNCUtils.ParseGCodeCommand("g70\n").GCode);
        }

        [Fact]
        public void ParseGCodeCommand_ControlCommands_HaveNoCodeOrAxes()
        {
            // Lines starting with $ parse to a result with every field null instead of throwing.
            foreach (var text in new[] { "$H\n", "$X\n" })
            {
                var parsed = CNCUtils.ParseGCodeCommand(text);
                Assert.Null(parsed.GCode);
                Assert.Null(parsed.X);
                Assert.Null(parsed.Y);
                Assert.Null(parsed.Z);
            }
        }

        [Fact]
        public void GetStatus_ReadsStateAndBothPositions()
        {
            PointD3D machine, work;

            // The state name and the mpos and wpos triples fill the return value and both out
            // points.
            var status = CNCUtils.GetStatus("<idle,mpos:1.000,2.000,3.000,wpos:0.000,-0.500,0.000>", out machine, out work);

            Assert.Equal(CurrentStatus.idle, status);
            Assert.Equal(new PointD3D(1, 2, 3), machine);
            Assert.Equal(new PointD3D(0, -0.5, 0), work);
        }

        [Fact]
        public void GetStatus_MapsStatesByNameAndUnknownToNone()
        {
            PointD3D machine, work;

            // 'run' matches CurrentStatus.Run despite the different case, while 'alarm' is treated
            // as unknown and gives none.
            Assert.Equal(CurrentStatus.Run, CNCUtils.GetStatus("<run,mpos:0,0,0,wpos:0,0,0>", out machine, out work));
            Assert.Equal(CurrentStatus.none, CNCUtils.GetStatus("<alarm,mpos:0,0,0,wpos:0,0,0>", out machine, out work));
        }

        [Fact]
        public void GetFirmwareVersion_FromBannersAndNullForHashLine()
        {
            // The version is the token after the firmware name in either banner, and a line
            // starting with hash gives null.
            Assert.Equal("0.9j", CNCUtils.GetFirmwareVersion("grbl 0.9j ['$' for help]"));
            Assert.Equal("1.2", CNCUtils.GetFirmwareVersion("pet print lite 1.2"));
            Assert.Null(CNCUtils.GetFirmwareVersion("hash: a3f9c2"));
        }
    }

    public class PointD3DTests
    {
        [Fact]
        public void ParseAndToString_RoundTripWithNullAxis()
        {
            // The empty middle slot becomes a null Y, and ToString writes it back as an empty
            // slot, so parsing the output gives an equal point.
            var point = PointD3D.Parse("[1.5,,-3]");

            Assert.Equal(1.5, point.X);
            Assert.Null(point.Y);
            Assert.Equal(-3, point.Z);
            Assert.Equal("[1.5,,-3]", point.ToString());
            Assert.Equal(point, PointD3D.Parse(point.ToString()));
        }

        [Fact]
        public void Parse_UsesGivenCultureNotCurrentOne()
        {
            var current = Thread.CurrentThread.CurrentCulture;
            try
            {
                // With a thread culture that uses a comma for decimals, both calls still read 1.5,
                // so Parse without a culture does not follow the thread culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");

                Assert.Equal(1.5, PointD3D.Parse("[1.5,2,3]", new CultureInfo("en-US")).X);
                Assert.Equal(1.5, PointD3D.Parse("[1.5,2,3]").X);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = current;
            }
        }

        [Fact]
        public void Subtract_ChangesPointInPlaceAndKeepsNullAxis()
        {
            var point = new PointD3D(10, null, 5);

            // Subtract changes the point itself and leaves a null axis null: (10,null,5) minus
            // (1,2,3) is (9,null,2), then minus (9,1,1) is (0,null,1).
            point.Subtract(1, 2, 3);
            Assert.Equal(new PointD3D(9, null, 2), point);

            point.Subtract(new PointD3D(9, 1, 1));
            Assert.Equal(new PointD3D(0, null, 1), point);
        }

        [Fact]
        public void NearPosition_WithinOneOnSharedAxes()
        {
            var point = new PointD3D(10, 10, 10);

            // Near means within 1 on each axis both points have: differences of 1 pass and 1.5
            // fails, a Z-only point compares Z alone, and a point with no axes counts as near.
            Assert.True(point.NearPosition(new PointD3D(11, 9, 10)));
            Assert.False(point.NearPosition(new PointD3D(11.5, 10, 10)));
            Assert.True(point.NearPosition(new PointD3D(z: 10.5)));
            Assert.True(point.NearPosition(new PointD3D()));
        }

        [Fact]
        public void Zero_IsAFreshPointEachTime()
        {
            var zero = PointD3D.Zero;
            // Changing the returned point must not change the next Zero, so each read builds a new
            // instance.
            zero.X = 5;

            Assert.NotSame(zero, PointD3D.Zero);
            Assert.Equal(new PointD3D(0, 0, 0), PointD3D.Zero);
        }
    }

    public class CNCCommandTests
    {
        [Fact]
        public void SentAndProcessed_AreOneWayAndFireOnce()
        {
            var command = new CNCCommand("G1 X1");
            int sent = 0, processed = 0;
            command.OnSent += (s, e) => Interlocked.Increment(ref sent);
            command.OnProcessed += (s, e) => Interlocked.Increment(ref processed);

            // Both flags only go from false to true: setting false is ignored, and a second true
            // neither fires the event again nor moves SentAt.
            command.Sent = false;
            command.Processed = false;
            Assert.False(command.Sent);
            Assert.False(command.Processed);

            command.Sent = true;
            var sentAt = command.SentAt;
            command.Sent = true;
            command.Sent = false;
            command.Processed = true;
            command.Processed = true;
            command.Processed = false;

            Assert.True(command.Sent);
            Assert.True(command.Processed);
            Assert.Equal(sentAt, command.SentAt);
            Assert.Equal(1, sent);
            Assert.Equal(1, processed);
        }

        [Fact]
        public void CommandWithExpiration_IsProcessedWithoutOk()
        {
            // With CommandExpiration set, marking the command sent is enough for it to become
            // processed on its own within the 5 s wait, with no machine answering.
            var command = new CNCCommand(CNCUtils.GCodeCommands.Linear_Move, 1, 2, 3) { CommandExpiration = 50 };
            var processed = new ManualResetEvent(false);
            command.OnProcessed += (s, e) => processed.Set();

            command.Sent = true;

            Assert.True(processed.WaitOne(5000));
            Assert.True(command.Processed);
        }

        [Fact]
        public void Text_AlwaysEndsInNewline()
        {
            Assert.Equal("$H\n", new CNCCommand("$H").Text);
            // A newline is added only when missing, and a G0 given two axes writes just X and Y.
            Assert.Equal("G70\n", new CNCCommand("G70\n").Text);
            Assert.Equal("G0 X10 Y10\n", new CNCCommand(CNCUtils.GCodeCommands.G0_RAPIDLINEAR, 10, 10).Text);
        }
    }

    public class CNCControllerTests
    {
        [Fact]
        public void Start_OnMissingPort_ThrowsIOException()
        {
            var cnc = new CNCController("/dev/ttyMissingCNC", true);

            // Start on a missing port throws an IOException or subtype and leaves the port
            // reported closed.
            Assert.ThrowsAny<IOException>(() => cnc.Start());
            Assert.False(cnc.IsPortOpen);
        }
    }
}
