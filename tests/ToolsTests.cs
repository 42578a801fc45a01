/*
 * Checks the maths and helper library: quad corner ordering, rotation, bounds and containment,
 * ellipse area and intersection, and an XML round trip of a vector list. It also checks
 * WebHelper's POST, GET and error event against an in-process HttpListener on a random port. Near
 * compares doubles to six decimal places.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using TELVAREN.Tools;
using TELVAREN.Tools.Maths;
using Xunit;

namespace EyeRIS.Tests
{
    public class ToolsTests
    {
        static void Near(double expected, double actual) => Assert.Equal(expected, actual, 6);

        [Fact]
        public void QuadParseOrdersCornersWithTheShorterSideOnTop()
        {
            // The corners are given in mixed order; for this 4 by 2 rectangle the expected order
            // starts at (4, 0), and the area is 4 * 2 = 8.
            var q = new Quad(new List<EVector> { new EVector(4, 2), new EVector(0, 0), new EVector(0, 2), new EVector(4, 0) });
            Assert.Equal("(4, 0)(4, 2)(0, 2)(0, 0)", "" + q.TopLeft + q.TopRight + q.BottomRight + q.BottomLeft);
            Near(8, q.Area);
            // A single point leaves the corners unset.
            Assert.Null(new Quad(new List<EVector> { new EVector(0, 0) }).TopLeft);
        }

        [Fact]
        public void QuadRotationAngleBoundsAndContains()
        {
            var square = new Quad(new EVector(0, 0), new EVector(4, 0), new EVector(4, 4), new EVector(0, 4));
            Near(0, square.Angle);
            // Rotating 10 degrees about the centre (2, 2) gives angle 10, and -10 gives -10. The
            // area stays 16.
            Quad turned = square.Rotate(10, new EVector(2, 2));
            Near(10, turned.Angle);
            Near(-10, square.Rotate(-10, new EVector(2, 2)).Angle);
            // Rotate returns a new quad, so square itself is still unturned and its top right
            // stays at y 0.
            Near(0, square.TopRight.Y);
            Near(16, turned.Area);

            // _Rotate turns square itself; after 90 degrees about its centre, the corner read as
            // top left is (4, 0).
            square._Rotate(90, new EVector(2, 2));
            Near(4, square.TopLeft.X);
            Near(0, square.TopLeft.Y);

            ERectangle b = new Quad(new EVector(1, 2), new EVector(4, 2), new EVector(4, 6), new EVector(1, 6)).Bounds;
            // Corners spanning x 1 to 4 and y 2 to 6 give X 1, Y 2, width 3 and height 4.
            Assert.Equal(new[] { 1.0, 2, 3, 4 }, new[] { b.X, b.Y, b.Width, b.Height });

            // Normalize moves the 4 by 2 quad at (5, 7) to the origin, so it spans 0 to 4 by 0 to
            // 2.
            Quad moved = new Quad(new EVector(5, 7), new EVector(9, 7), new EVector(9, 9), new EVector(5, 9)).Normalize();
            Near(0, moved.TopLeft.X);
            Near(0, moved.TopLeft.Y);
            Near(2, moved.BottomRight.Y);

            // (1, 1) lies inside 0 to 4 by 0 to 2, while (5, 1) lies to the right.
            Assert.True(moved.Contains(new EVector(1, 1)));
            Assert.False(moved.Contains(new EVector(5, 1)));
        }

        [Fact]
        public void EllipseAreaAndIntersection()
        {
            var wide = new EEllipse(new EVector(0, 0), 2, 1);
            // Area is pi times the semi-axes 2 and 1.
            Near(Math.PI * 2, wide.Area);
            var above = new EEllipse(new EVector(0, 2.5), 1, 1);
            // The circle at (0, 2.5) reaches down to 1.5, half a unit above the wide ellipse's top
            // at y 1. It counts as intersecting with the flag true but not with it false.
            Assert.True(wide.IntersectsWith(above, true));
            Assert.False(wide.IntersectsWith(above, false));
            Assert.True(wide.IntersectsWith(new EEllipse(new EVector(0, 1.5), 1, 1), false));
            // A tiny ellipse inside the wide one counts as intersecting, while one at (5, 0) does
            // not, even with the flag true.
            Assert.True(wide.IntersectsWith(new EEllipse(new EVector(0.5, 0), 0.1, 0.1), false));
            Assert.False(wide.IntersectsWith(new EEllipse(new EVector(5, 0), 1, 1), true));
        }

        [Fact]
        public void XmlWriterAndReaderRoundTrip()
        {
            // The vectors are written as XML to a temporary file and read back, and must come back
            // in order with the same values.
            string file = Path.GetTempFileName();
            var points = new List<EVector> { new EVector(1.5, 2), new EVector(-3, 4) };
            ObjectXMLWriter.write(points, file, typeof(List<EVector>));
            var back = (List<EVector>)ObjectXMLReader.read(file, typeof(List<EVector>));
            Assert.Equal("(1.5, 2)(-3, 4)", string.Join("", back));
        }

        [Fact]
        public void WebHelperPostsAndGets()
        {
            // Picks a port from 20000 to 39999; listener.Start throws if it is taken.
            int port = new Random().Next(20000, 40000);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                // Echoes each request as method:query:body until the listener stops; GetContext
                // then throws, which ends the task.
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    byte[] answer = System.Text.Encoding.ASCII.GetBytes(ctx.Request.HttpMethod + ":" + ctx.Request.Url.Query + ":" + body);
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                string url = "http://127.0.0.1:" + port + "/reg";
                // Without a method argument getHTML posts the data. With GET and empty data the
                // echo holds only the query.
                Assert.Equal("POST::a=1&b=2", WebHelper.getHTML(url, "a=1&b=2", null));
                Assert.Equal("GET:?x=1:", WebHelper.getHTML(url + "?x=1", "", null, "GET"));
                int errors = 0;
                EventHandler count = (s, e) => errors++;
                WebHelper.HasError += count;
                // Port 1 is expected to refuse: getHTML returns null and raises HasError exactly
                // once.
                Assert.Null(WebHelper.getHTML("http://127.0.0.1:1/", "", null));
                WebHelper.HasError -= count;
                Assert.Equal(1, errors);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
