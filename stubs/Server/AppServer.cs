// Stand-in for the app's server: the routes the app's Api calls, on 127.0.0.1 at a free port,
// with its state in memory, seeded from data/seed.json. Pictures are blank placeholders; each
// book's bundle (data/*.json, the Unity stand-in's bundle format) is served gzip-compressed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValmeTec.Server
{
    public class AppServer
    {
        private readonly object _lock = new object();
        private readonly Random _random = new Random();
        private readonly Dictionary<string, string> _smsCodes = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _sessions = new Dictionary<string, int>();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly HashSet<(int user, int page)> _registeredPages = new HashSet<(int, int)>();
        private List<User> _users;
        private List<Book> _books;
        private List<Owned> _owned;
        private List<Snapshot> _snapshots;
        private Dictionary<string, Setting> _settings;
        private WebApplication _app;

        public string Url { get; private set; }

        public static async Task<AppServer> StartAsync()
        {
            var server = new AppServer();
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            server._app = builder.Build();
            server.Map();
            await server._app.StartAsync();
            server.Url = server._app.Urls.First();
            server.Seed();
            return server;
        }

        public Task StopAsync()
        {
            return _app.StopAsync();
        }

        private static byte[] Data(string name)
        {
            using (var stream = typeof(AppServer).Assembly.GetManifestResourceStream(name))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        private string FileUrl(string name) => Url + "/files/" + name;

        private void Seed()
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true };
            var seed = JsonSerializer.Deserialize<SeedData>(Data("seed.json"), options);
            _users = seed.Users;
            _books = seed.Books;
            _owned = seed.Owned;
            _snapshots = seed.Screenshots;
            _settings = seed.Settings;
            var blank = Data("blank.png");
            foreach (var picture in _users.Select(u => u.Avatar).Concat(_books.Select(b => b.Cover)).Concat(_snapshots.Select(s => s.Image)).Append("customer-qr.png"))
            {
                _files[picture] = blank;
            }

            foreach (var book in _books)
            {
                var compressed = new MemoryStream();
                using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal))
                {
                    gzip.Write(Data(book.Bundle));
                }

                _files[book.Bundle = Path.ChangeExtension(book.Bundle, ".bundle")] = compressed.ToArray();
            }

            _users.ForEach(u => u.Avatar = FileUrl(u.Avatar));
            _snapshots.ForEach(s => s.Image = FileUrl(s.Image));
            _settings["customer-qr"].Value = FileUrl(_settings["customer-qr"].Value);
        }

        private static IResult Json(object value, int status = 200)
        {
            return Results.Text(JsonSerializer.Serialize(value), "application/json", null, status);
        }

        private static IResult Error(string message, int status = 200)
        {
            return Json(new { error = message }, status);
        }

        private static async Task<Dictionary<string, string>> Body(HttpRequest request)
        {
            return await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(request.Body);
        }

        private string NewSession(User user)
        {
            var key = Guid.NewGuid().ToString("N");
            _sessions[key] = user.Id;
            return key;
        }

        private User Reader(HttpRequest request)
        {
            return _sessions.TryGetValue(request.Headers["sessionkey"].ToString(), out var id) ? _users.First(u => u.Id == id) : null;
        }

        private void Get(string path, Func<HttpRequest, IResult> handler)
        {
            _app.MapGet(path, (HttpRequest r) => Locked(() => handler(r)));
        }

        private void Post(string path, Func<HttpRequest, Dictionary<string, string>, IResult> handler)
        {
            _app.MapPost(path, async (HttpRequest r) =>
            {
                var body = r.HasFormContentType
                    ? (await r.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString())
                    : await Body(r);
                return Locked(() => handler(r, body));
            });
        }

        /// <summary>
        /// A route for the signed-in reader; without a valid session it answers an error.
        /// </summary>
        private void ReaderGet(string path, Func<HttpRequest, User, IResult> handler)
        {
            Get(path, r => Reader(r) is User user ? handler(r, user) : Error("invalid session", 401));
        }

        private void ReaderPost(string path, Func<HttpRequest, Dictionary<string, string>, User, IResult> handler)
        {
            Post(path, (r, body) => Reader(r) is User user ? handler(r, body, user) : Error("invalid session", 401));
        }

        private IResult Locked(Func<IResult> handler)
        {
            lock (_lock)
            {
                return handler();
            }
        }

        private IEnumerable<(Owned copy, Book book)> BooksOf(User user)
        {
            return _owned.Where(o => o.User == user.Id).Select(o => (o, _books.First(b => b.Id == o.Book)));
        }

        private object BookJson(int id, Book book, User user)
        {
            return new
            {
                id,
                book_id = book.Id,
                name = book.Name,
                description = book.Description,
                cover_image_url = FileUrl(book.Cover),
                pages = book.Pages.Select(p => new { id = p.Id, name = p.Name, ar_image_key = p.Ar_image_key }),
                completed_pages = book.Pages.Where(p => _registeredPages.Contains((user.Id, p.Id))).Select(p => p.Id),
                progress = book.Pages.Count(p => _registeredPages.Contains((user.Id, p.Id))) * 100 / book.Pages.Count,
                apk = FileUrl(book.Bundle),
                apk_version = book.Apk_version,
            };
        }

        private string StoreUpload(IFormFile file, string prefix)
        {
            var name = prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(file.FileName);
            using (var copy = new MemoryStream())
            {
                file.CopyTo(copy);
                _files[name] = copy.ToArray();
            }

            return FileUrl(name);
        }

        private void Map()
        {
            Get("/api/verifySms", r =>
            {
                var phone = r.Query["phoneNumber"].ToString();
                if (phone == "")
                {
                    return Json(new { Success = false, Code = "NO_PHONE", Message = "No phone number was given" });
                }

                var code = _smsCodes[phone] = _random.Next(100000, 1000000).ToString();
                return Json(new { Success = true, Code = "OK", Message = "OK", RequestId = Guid.NewGuid().ToString(), SmsCode = code });
            });

            Post("/api/app/user/register", (r, body) =>
            {
                if (!_smsCodes.TryGetValue(body["username"], out var code) || code != body["smsCode"])
                {
                    return Error("wrong sms code");
                }

                if (_users.Any(u => u.Phone == body["username"]))
                {
                    return Error("the phone number is already registered");
                }

                var user = new User { Id = _users.Max(u => u.Id) + 1, Phone = body["username"], Password = body["password"], Status = 1 };
                _users.Add(user);
                _smsCodes.Remove(user.Phone);
                return Json(new { sessionKey = NewSession(user) });
            });

            Post("/api/app/user/login", (r, body) =>
            {
                var user = _users.FirstOrDefault(u => u.Phone == body["username"] && u.Password == body["password"]);
                return user == null ? Error("wrong phone number or password") : Json(new { sessionKey = NewSession(user) });
            });

            Post("/api/app/user/sessionFromSmsCode", (r, body) =>
            {
                var user = _users.FirstOrDefault(u => u.Phone == body["phonenumber"]);
                if (user == null || !_smsCodes.TryGetValue(user.Phone, out var code) || code != body["smsCode"])
                {
                    return Error("wrong sms code");
                }

                _smsCodes.Remove(user.Phone);
                return Json(new { sessionKey = NewSession(user) });
            });

            ReaderPost("/api/app/user/updatePassword", (r, body, user) =>
            {
                user.Password = body["password"];
                return Json(new { sessionKey = NewSession(user) });
            });

            Get("/api/app/user/validateSession", r => Json(new { valid = _sessions.ContainsKey(r.Query["sessionKey"].ToString()) }));

            ReaderGet("/app/user/info", (r, u) => Json(new
            {
                id = u.Id, status = u.Status, name = u.Name, username = u.Phone, phone = u.Phone, avatar = u.Avatar,
                gender = u.Gender, area = u.Area, birthday = u.Birthday,
            }));

            ReaderPost("/app/user/info/save", (r, body, user) =>
            {
                user.Area = body["area"];
                user.Name = body["name"];
                user.Avatar = body["avatar"];
                user.Birthday = body["birthday"];
                user.Gender = int.Parse(body["gender"]);
                return Json(new { });
            });

            ReaderPost("/app/user/avatar", (r, body, user) =>
            {
                var file = r.Form.Files["avatar_img"];
                return file == null ? Error("no avatar_img") : Json(new { status = 1, image_url = StoreUpload(file, "avatar") });
            });

            ReaderGet("/app/user/books", (r, user) => Json(new { data = BooksOf(user).Select(b => BookJson(b.copy.Id, b.book, user)) }));

            ReaderGet("/app/user/all_books", (r, user) => Json(new { data = _books.Select(b => BookJson(b.Id, b, user)) }));

            ReaderPost("/app/book/book_page_user", (r, body, user) =>
            {
                var page = BooksOf(user).SelectMany(b => b.book.Pages).FirstOrDefault(p => Path.GetFileNameWithoutExtension(p.Ar_image_key) == body["filename"]);
                if (page == null)
                {
                    return Json(new { status = 0, msg = "No page " + body["filename"] + " in the reader's books" });
                }

                _registeredPages.Add((user.Id, page.Id));
                return Json(new { status = 1, data = new { book_page_id = page.Id } });
            });

            ReaderPost("/app/book/screenshot", (r, body, user) =>
            {
                var file = r.Form.Files["screenshot_img"];
                var pageId = int.TryParse(body.GetValueOrDefault("book_page_id"), out var id) ? id : 0;
                if (file == null || !BooksOf(user).Any(b => b.book.Pages.Any(p => p.Id == pageId)))
                {
                    return Error("no such page in the reader's books");
                }

                _snapshots.Add(new Snapshot { Id = _snapshots.Select(s => s.Id).DefaultIfEmpty().Max() + 1, User = user.Id, Page = pageId, Image = StoreUpload(file, "snapshot") });
                return Json(new { });
            });

            ReaderGet("/app/user/screenshot", (r, user) => Json(new
            {
                data = _snapshots.Where(s => s.User == user.Id)
                    .GroupBy(s => _books.First(b => b.Pages.Any(p => p.Id == s.Page)))
                    .Select(g => new
                    {
                        book_id = g.Key.Id,
                        title = g.Key.Name,
                        screenshot = g.Select(s => new { id = s.Id, user_id = s.User, book_page_id = s.Page, image_url = s.Image, isHidden = false }),
                    }),
            }));

            ReaderGet("/app/screenshot/destroy", (r, user) =>
            {
                var removed = _snapshots.RemoveAll(s => s.User == user.Id && s.Id.ToString() == r.Query["id"]);
                return removed == 0 ? Error("no such snapshot") : Json(new { });
            });

            Get("/app/setting/getSettings", r =>
            {
                var key = r.Query["key"].ToString();
                return _settings.TryGetValue(key, out var s) ? Json(new { data = new { key, name = s.Name, value = s.Value } }) : Error("no setting " + key);
            });

            Get("/files/{name}", r =>
            {
                var name = r.RouteValues["name"].ToString();
                var type = name.EndsWith(".png") ? "image/png" : name.EndsWith(".jpg") ? "image/jpeg" : "application/octet-stream";
                return _files.TryGetValue(name, out var bytes) ? Results.Bytes(bytes, type) : Results.NotFound();
            });
        }

        private class SeedData
        {
            public List<User> Users;
            public List<Book> Books;
            public List<Owned> Owned;
            public List<Snapshot> Screenshots;
            public Dictionary<string, Setting> Settings;
        }

        private class User
        {
            public int Id, Status, Gender;
            public string Phone, Password, Name, Avatar, Area, Birthday;
        }

        private class Book
        {
            public int Id, Apk_version;
            public string Name, Description, Cover, Bundle;
            public List<Page> Pages;
        }

        private class Page
        {
            public int Id;
            public string Name, Ar_image_key;
        }

        private class Owned
        {
            public int Id, User, Book;
        }

        private class Snapshot
        {
            public int Id, User, Page;
            public string Image;
        }

        private class Setting
        {
            public string Name, Value;
        }
    }
}
