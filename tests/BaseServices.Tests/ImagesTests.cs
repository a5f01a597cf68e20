/*
 * Exercises the service's image routes (web downloads, mobile goods pictures, QR codes) and its
 * attachment routes, all through the shared service fixture. The constructor seeds one image, one
 * attachment row pointing at it and a mobile user, once per process, and works out the current
 * fiscal period. Every test reads those shared statics. GetAsync sends workspace and period
 * headers that default to that period. UploadAsync posts multipart forms for a record. The tests
 * that upload each use their own entity id, so their listings stay separate.
 */
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// api/image (web downloads, goods pictures for the mobile app, QR codes) and
    /// api/appendices. Own data: goods item 1377 with image 13001 in the current fiscal period.
    /// </summary>
    [Collection("service")]
    public class ImagesTests
    {
        /// <summary>
        /// MerchId is the ObjectId of both seeded rows, and ImageId with ImageGuid is the pair
        /// every image URL below must match.
        /// </summary>
        private const int MerchId = 1377, ImageId = 13001;
        private static readonly Guid ImageGuid = Guid.Parse("13131313-1313-1313-1313-131313131313");
        /// <summary>
        /// xUnit builds a new instance for each test, so the lock and the flag make the fixed-id
        /// rows get inserted only once, even if constructors overlap.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool _seeded;
        /// <summary>
        /// The generated bytes are kept so responses can be compared byte for byte with what was
        /// stored.
        /// </summary>
        private static byte[] _picture, _thumbnail;
        /// <summary>
        /// The period id is sent as the FPId header and as entityFPId, so seeded and uploaded rows
        /// are found under the same period.
        /// </summary>
        private static int _currentFPId;

        private readonly ServiceFixture _service;

        public ImagesTests(ServiceFixture service)
        {
            _service = service;
            lock (Gate)
            {
                // Later instances return here and reuse the statics filled by the first one.
                if (_seeded) return;
                _picture = Png(800, 400);
                _thumbnail = Png(120, 60);
                // The sort key is 1 for a period containing today, else 0, with Id as tie-breaker,
                // and Last takes the largest. So the highest-id period covering today wins, and
                // the highest id overall is used when none does. For example, with periods 1 (last
                // year), 2 (this year) and 3 (next year), the keys (0,1), (1,2), (0,3) give 2.
                using (var company = new SqlConnection(_service.ConnectionString("Company")))
                    _currentFPId = company.Query<(int Id, DateTime SDate, DateTime EDate)>("SELECT Id, SDate, EDate FROM __FiscalPeriod__ ORDER BY Id")
                        .OrderBy(f => f.SDate <= DateTime.Today && DateTime.Today <= f.EDate ? 1 : 0).ThenBy(f => f.Id).Last().Id;
                // SysId 4, FormId 2 and ObjectId MerchId in the current period are the keys the
                // goods-picture routes search by. The full picture and the thumbnail are stored
                // separately.
                _service.Execute("__ImgData__", "INSERT INTO __Image__ (Id, ImageGuid, ImageData, Thumbnail, FileName, Ext, WsId, SysId, FormId, SubFormId, ObjectId, ObjectFPId, UserId, IDate, ITime) " +
                    "VALUES (@ImageId, @ImageGuid, @picture, @thumbnail, 'goods.png', 'png', 1, 4, 2, 0, @MerchId, @fp, 1, @now, @now)",
                    new { ImageId, ImageGuid, picture = _picture, thumbnail = _thumbnail, MerchId, fp = _currentFPId, now = DateTime.Now });
                // An attachment row in the Company database names the same ImageId and Guid, so
                // the image is also reachable as an attachment of the goods item.
                _service.Execute("Company", "INSERT INTO __BinAppendix__ (SysId, FormId, SubFormId, ObjectId, ObjectFPId, Id, ImageId, ImageGuid, FileName, Ext, Title, UserId, IDate, ITime) " +
                    "VALUES (4, 2, 0, @MerchId, @fp, 1, @ImageId, @ImageGuid, 'goods.png', 'png', 'goods', 1, @now, @now)",
                    new { ImageId, ImageGuid, MerchId, fp = _currentFPId, now = DateTime.Now });
                // NOT EXISTS makes this insert harmless when user 1 on workspace 1 is already
                // present.
                _service.Execute("__Sys__", "INSERT INTO __AndroidUser__ (UserId, WSId, RoleId, Role) SELECT 1, 1, 0, 0 " +
                    "WHERE NOT EXISTS (SELECT 1 FROM __AndroidUser__ WHERE UserId = 1 AND WSId = 1)");
                // The flag is set only after every insert succeeds, so if one throws, the next
                // constructor tries the seeding again.
                _seeded = true;
            }
        }

        /// <summary>
        /// Draws a white canvas with a centred ellipse half its size. For 800×400 the ellipse sits
        /// at (200,100) and measures 400×200. Flat areas like these keep the PNG small.
        /// </summary>
        private static byte[] Png(int width, int height)
        {
            using var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.FillEllipse(Brushes.SteelBlue, width / 4, height / 4, width / 2, height / 2);
            }
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }

        /// <summary>A photo-like PNG (grainy colour gradients), which PNG compresses far less than a drawing.</summary>
        private static byte[] Photo(int width, int height)
        {
            // In 24-bit format each pixel takes three bytes, stored in memory as blue, green, red.
            using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // Stride can exceed width×3 because each row is padded to four bytes, so the buffer
            // and the index use Stride. A width of 1001 gives 3003 bytes of pixels, padded to a
            // stride of 3004.
            var pixels = new byte[data.Stride * height];
            // The fixed seed makes the "photo" identical on every run.
            var grain = new Random(13);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // The gradient term peaks at (width−1)·240/width = 239, and the grain adds at
                    // most 15, so 254 still fits in a byte. Blue grows across, green grows down
                    // and red is pure noise, which is what keeps PNG from compressing it.
                    int i = y * data.Stride + x * 3;
                    (pixels[i], pixels[i + 1], pixels[i + 2]) = ((byte)(x * 240 / width + grain.Next(16)), (byte)(y * 240 / height + grain.Next(16)), (byte)grain.Next(256));
                }
            // The whole buffer, padding included, is copied into the locked bits. UnlockBits then
            // writes it back before saving.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }

        /// <summary>
        /// Returns the status, the raw body and the media type, which is null when the response has
        /// no content type.
        /// </summary>
        private async Task<(HttpStatusCode Status, byte[] Body, string Type)> GetAsync(string uri, JObject signIn, int? fpId = null)
        {
            var request = ServiceFixture.Request(HttpMethod.Get, uri, signIn);
            request.Headers.Add("WSId", "1");
            // The fpId argument lets a test ask on behalf of another period.
            request.Headers.Add("FPId", (fpId ?? _currentFPId).ToString());
            var response = await _service.Client.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsByteArrayAsync(), response.Content.Headers.ContentType?.MediaType);
        }

        private static string Text(byte[] body) => System.Text.Encoding.UTF8.GetString(body);

        // An attached image and its thumbnail, for the web.
        [Fact]
        public async Task WebDownloadGivesTheImageAndItsThumbnail()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            var ids = $"imageId={ImageId}&imageGuidId={ImageGuid}";

            // download must return exactly the stored picture.
            var download = await GetAsync("api/image/download?" + ids, admin);
            Assert.Equal(HttpStatusCode.OK, download.Status);
            Assert.Equal(_picture, download.Body);
            var base64 = await GetAsync("api/image/base64thumb?" + ids, admin);
            // base64thumb answers with a JSON string, so the body is parsed before being compared
            // with the thumbnail's Base64.
            Assert.Equal(Convert.ToBase64String(_thumbnail), (string)JToken.Parse(Text(base64.Body)));
            var thumb = await GetAsync("api/image/thumb?" + ids, admin);
            // The header says image/jpeg while the body must equal the seeded PNG thumbnail
            // unchanged.
            Assert.Equal("image/jpeg", thumb.Type);
            Assert.Equal(_thumbnail, thumb.Body);
        }

        [Fact]
        public async Task WebDownloadRefusesAnUnknownImageAndAUserWithoutTheRight()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            // The right id with a different Guid is refused, so both halves of the pair must
            // match.
            var unknown = await GetAsync($"api/image/download?imageId={ImageId}&imageGuidId={Guid.Empty}", admin);
            // The message comes back as a JSON string, so its quotes are trimmed before comparing.
            Assert.Equal((HttpStatusCode.BadRequest, "img not found"), (unknown.Status, Text(unknown.Body).Trim('"')));

            var user2 = await _service.SignInAsync("user2", "user2");
            var ids = $"imageId={ImageId}&imageGuidId={ImageGuid}";
            // user2 gets 401 on download and thumb, but base64thumb answers 400 with a message
            // instead.
            Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("api/image/download?" + ids, user2)).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync("api/image/thumb?" + ids, user2)).Status);
            var base64 = await GetAsync("api/image/base64thumb?" + ids, user2);
            Assert.Equal((HttpStatusCode.BadRequest, "no thumbnail"), (base64.Status, Text(base64.Body).Trim('"')));
        }

        // Goods pictures for the mobile app.
        [Fact]
        public async Task MobileGetsAGoodsItemsPicturesTheirIdsAndAddresses()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            // Looks the picture up by goods item plus Guid, while byImageId needs only the image
            // id.
            var byMerch = await GetAsync($"api/image/thumbnail/byMerchId?merchId={MerchId}&imageGuid={ImageGuid}", admin);
            Assert.Equal((HttpStatusCode.OK, "image/jpeg"), (byMerch.Status, byMerch.Type));
            Assert.Equal(_thumbnail, byMerch.Body);
            var byImage = await GetAsync($"api/image/thumbnail/byImageId?imageId={ImageId}", admin);
            Assert.Equal(_thumbnail, byImage.Body);

            var list = JObject.Parse(Text((await GetAsync($"api/image/listImageIds?merchId={MerchId}", admin)).Body));
            // listImageIds wraps its result in a code/data envelope. Each entry is a serialized
            // tuple, hence item1 and item2.
            Assert.Equal(0, (int)list["code"]);
            var item = Assert.Single(list["data"]);
            Assert.Equal((ImageId, ImageGuid), ((int)item["item1"], (Guid)item["item2"]));

            var address = JArray.Parse(Text((await GetAsync($"api/image/address?merchId={MerchId}", admin)).Body));
            // Only the suffix is checked, since the host part of the address depends on where the
            // fixture runs.
            Assert.EndsWith($"/api/image/thumbnail/byImageId?imageId={ImageId}", (string)Assert.Single(address));
        }

        [Fact]
        public async Task MobileRoutesAnswerNoContentForAPeriodOtherThanTheCurrentOne()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            // Any id other than the current one will do: 2 when current is 1, else 1.
            int other = _currentFPId == 1 ? 2 : 1;
            foreach (var uri in new[] { $"api/image/thumbnail/byMerchId?merchId={MerchId}&imageGuid={ImageGuid}",
                                        $"api/image/thumbnail/byImageId?imageId={ImageId}", $"api/image/listImageIds?merchId={MerchId}",
                                        $"api/image/address?merchId={MerchId}" })
                Assert.Equal(HttpStatusCode.NoContent, (await GetAsync(uri, admin, other)).Status);
        }

        // A QR code; its modules are the ones QRCoder makes of the text.
        [Fact]
        public async Task QrCodeDrawsTheTextsModules()
        {
            // The QR route is called with no sign-in at all.
            var response = await _service.Client.GetAsync("api/image/qr?data=Hello%20QR&pixelsPerModule=6");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using var bitmap = new Bitmap(await response.Content.ReadAsStreamAsync());
            // The expected modules are rebuilt with QRCoder at ECC level Q, and the bitmap must be
            // exactly 6 pixels per module on each side.
            var modules = new QRCoder.QRCodeGenerator().CreateQrCode("Hello QR", QRCoder.QRCodeGenerator.ECCLevel.Q).ModuleMatrix;
            Assert.Equal((modules.Count * 6, modules.Count * 6), (bitmap.Width, bitmap.Height));
            for (int y = 0; y < modules.Count; y++)
                for (int x = 0; x < modules.Count; x++)
                    Assert.Equal(modules[y][x], bitmap.GetPixel(x * 6 + 3, y * 6 + 3).GetBrightness() < 0.5f);
            // 400 pixels per module is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await _service.Client.GetAsync("api/image/qr?data=Hello%20QR&pixelsPerModule=400")).StatusCode);
        }

        // api/appendices: attachments of record (sysId 1, formId 13, entityId, current period).
        private string Record(int entityId) => $"workspaceId=1&sysId=1&formId=13&subFormId=0&entityId={entityId}&entityFPId={_currentFPId}";

        /// <summary>
        /// A minimal PDF with an empty page tree, used as a non-image attachment.
        /// </summary>
        private static readonly byte[] Pdf = System.Text.Encoding.ASCII.GetBytes(
            "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[]/Count 0>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");

        /// <summary>
        /// Every file goes under the one "files" field, and the title applies to all of them. The
        /// body is parsed as JSON whatever the status, so error replies are read as JSON strings.
        /// </summary>
        private async Task<(HttpStatusCode Status, JToken Body)> UploadAsync(JObject signIn, int entityId, string title, params (string Name, byte[] Data)[] files)
        {
            var form = new MultipartFormDataContent();
            foreach (var (key, value) in new[] { ("workspaceId", "1"), ("sysId", "1"), ("formId", "13"), ("subFormId", "0"),
                                                 ("entityId", entityId.ToString()), ("entityFPId", _currentFPId.ToString()), ("name", title) })
                form.Add(new StringContent(value), key);
            foreach (var (name, data) in files)
                form.Add(new ByteArrayContent(data), "files", name);
            var request = ServiceFixture.Request(HttpMethod.Post, "api/appendices", signIn);
            request.Content = form;
            var response = await _service.Client.SendAsync(request);
            return (response.StatusCode, JToken.Parse(await response.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// Fails the test on any status but 200, then parses the body.
        /// </summary>
        private async Task<JToken> SendAsync(HttpRequestMessage request)
        {
            var response = await _service.Client.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        // A record's attachments, as rows of text and as objects.
        [Fact]
        public async Task UploadedAttachmentsAreListedFlatAndStructured()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            var upload = await UploadAsync(admin, 1301, "Invoice", ("scan.png", Png(300, 200)), ("invoice.pdf", Pdf));
            // The upload answers with the number of files stored, here 2.
            Assert.Equal((HttpStatusCode.OK, 2), (upload.Status, (int)upload.Body));

            var rows = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/appendices?" + Record(1301), admin));
            // Rows are positional arrays: 3 is the file name, 4 the extension and 11 the id,
            // numbered 1, 2 in upload order. Column 0 is the title, 2 the user name and 10 the
            // image Guid.
            Assert.Equal(new[] { "scan.png|png|1", "invoice.pdf|pdf|2" },
                rows.Select(r => $"{r[3]}|{r[4]}|{r[11]}").ToArray());
            Assert.All(rows, r => Assert.Equal(("Invoice", "admin"), ((string)r[0], (string)r[2])));

            var items = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/appendices/structured?" + Record(1301), admin));
            Assert.Equal(new[] { "scan.png", "invoice.pdf" }, items.Select(i => (string)i["fileName"]).ToArray());
            // The flat row's Guid (column 10) and the structured item's imageGuid describe the
            // same attachment.
            Assert.Equal((string)rows[1][10], (string)items[1]["imageGuid"]);
        }

        // An attachment renamed, then deleted.
        [Fact]
        public async Task AnAttachmentIsRenamedAndDeleted()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            // Uploaded with an empty title, so the rename below is what sets it. The id of this
            // record's only attachment is 1.
            Assert.Equal(HttpStatusCode.OK, (await UploadAsync(admin, 1302, "", ("contract.pdf", Pdf))).Status);

            Assert.True((bool)await SendAsync(ServiceFixture.Request(HttpMethod.Put, "api/appendices", admin, new
            {
                workspaceId = 1, sysId = 1, formId = 13, entityId = 1302, entityFPId = _currentFPId, id = 1, newTitle = "Contract", newDescription = "signed"
            })));
            var row = Assert.Single(await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/appendices?" + Record(1302), admin)));
            // The rename changes title and description, while the file name stays as uploaded.
            Assert.Equal(("Contract", "signed", "contract.pdf"), ((string)row[0], (string)row[1], (string)row[3]));

            Assert.True((bool)await SendAsync(ServiceFixture.Request(HttpMethod.Delete,
                $"api/appendices?workspaceId=1&sysId=1&formId=13&entityId=1302&entityFPId={_currentFPId}&id=1", admin)));
            // After the delete, the record's listing is empty.
            Assert.Empty(await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/appendices?" + Record(1302), admin)));
        }

        [Fact]
        public async Task UploadRefusesAnExtensionNotInTheListAndAFileOverTheSizeLimit()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            var extensions = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/appendices/validextension", admin));
            Assert.Contains(".pdf", extensions.Values<string>());
            Assert.DoesNotContain(".exe", extensions.Values<string>());
            int limit = (int)await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/appendices/binmaxfilesize?workspaceId=1", admin));
            // 3145728 is 3 × 1024 × 1024 bytes.
            Assert.Equal(3145728, limit);

            // The two-byte file is refused for its extension alone, whatever its size.
            var exe = await UploadAsync(admin, 1303, "", ("tool.exe", new byte[] { 0x4D, 0x5A }));
            Assert.Equal(HttpStatusCode.BadRequest, exe.Status);
            Assert.Contains("پسوند فایل tool.exe", (string)exe.Body);
            // One byte over the limit is enough to be refused.
            var big = await UploadAsync(admin, 1303, "", ("big.txt", new byte[limit + 1]));
            Assert.Equal(HttpStatusCode.BadRequest, big.Status);
            Assert.Contains("اندازهٔ فایل big.txt", (string)big.Body);
            // Neither refused file is stored under the record.
            Assert.Empty(await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/appendices?" + Record(1303), admin)));
        }

        [Fact]
        public async Task AnUploadedImageGetsAThumbnailSmallerThanItselfAndANarrowOneItsOwnBytes()
        {
            var admin = await _service.SignInAsync("admin", "admin");
            // A grainy 1000×400 image keeps the PNG large, so the shrunken JPEG thumbnail comes
            // out smaller. The 500×200 check means the width was halved with the 5:2 ratio kept.
            var wide = Photo(1000, 400);
            var narrow = Png(200, 100);
            Assert.Equal(HttpStatusCode.OK, (await UploadAsync(admin, 1304, "Photos", ("wide.png", wide), ("narrow.png", narrow))).Status);
            var items = await SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/appendices/structured?" + Record(1304), admin));

            var thumb = await GetAsync($"api/image/thumb?imageId={items[0]["imageId"]}&imageGuidId={items[0]["imageGuid"]}", admin);
            Assert.True(thumb.Body.Length < wide.Length);
            using (var bitmap = new Bitmap(new MemoryStream(thumb.Body)))
                Assert.Equal((ImageFormat.Jpeg.Guid, 500, 200), (bitmap.RawFormat.Guid, bitmap.Width, bitmap.Height));
            // The 200×100 image's thumbnail is its own bytes, unchanged.
            Assert.Equal(narrow, (await GetAsync($"api/image/thumb?imageId={items[1]["imageId"]}&imageGuidId={items[1]["imageGuid"]}", admin)).Body);
            // The download still returns the original wide image, not the thumbnail.
            Assert.Equal(wide, (await GetAsync($"api/image/download?imageId={items[0]["imageId"]}&imageGuidId={items[0]["imageGuid"]}", admin)).Body);
        }

        [Fact]
        public async Task AttachmentsNeedTheRightsOfTheirForm()
        {
            var user2 = await _service.SignInAsync("user2", "user2");
            var response = await _service.Client.SendAsync(ServiceFixture.Request(HttpMethod.Get, "api/appendices?" + Record(1301), user2));
            // Here the refusal is 403, unlike the 401 from the image routes.
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            // The upload is refused with 403 as well.
            var upload = await UploadAsync(user2, 1305, "", ("note.txt", new byte[] { 65 }));
            Assert.Equal(HttpStatusCode.Forbidden, upload.Status);
        }
    }
}
