using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using MinoTo;
using BaseServices.Repository.Contract;
using Dapper;
using System.IO;
using LanlafenCodePageServices;
using System.Linq;
using QRCoder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System.Collections.Concurrent;
using BinAppendix = BaseServices.Models.BinAppendix;

namespace BaseServices
{
   public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
   {
      public int NewBinAppendices(int workspaceId, int sysId, int formId, int subFormId, int entityId, int entityFPId, int userId, string name, IFormFileCollection files, out string exceptionStr)
      {
          var ws = GetWorkspaceInfo(workspaceId, out exceptionStr);
          if (ws != null)
          {
              using (SqlConnection cn = GetConnection(ws, false))
              {
                  try
                  {
                      cn.Open();
                      var binMaxFileSize = _GetBinMaxFileSize(cn);
                      foreach (var formFile in files)
                      {
                          if (formFile.Length > binMaxFileSize)
                          {
                              double fileLen = (double)formFile.Length / (1024 * 1024);
                              double allowedLen = (double)binMaxFileSize / (1024 * 1024);
                              exceptionStr = $" اندازهٔ فایل {formFile.FileName} برابر با {fileLen:0.00} مگابایت و بیشتر از حداکثر اندازهٔ تنظیم شده توسط مدیر سیستم برابر با {allowedLen:0.00} مگابایت است.";
                              return 0;
                          }
                          if (Array.IndexOf(ValidExtensions, Path.GetExtension(formFile.FileName).ToLower()) == -1)
                          {
                              exceptionStr = $@"پسوند فایل {formFile.FileName} جز پسوندهای مجاز نیست. پسوندهای مجاز توسط مدیر سیستم قابل تغییرند. ";
                              return 0;
                          }
                      }
                      return NewBinAppendices(cn, workspaceId, sysId, formId, subFormId, entityId, entityFPId, userId, name, files, out exceptionStr);
                  }
                  catch (Exception ex)
                  {
                      exceptionStr = ex.ToString();
                      return 0;
                  }
              }
          }
          exceptionStr = $"NewBinAppendices: ws == null : workspaceId : {workspaceId} {exceptionStr}";
          return 0;
      }
      /// <summary>
      /// Stores each uploaded file as an image record plus one __BinAppendix__ row against the
      /// object identified by sysId, formId, entityId and entityFPId. Returns the appendix number
      /// of the last row written, or 0 when an insert reports an error or anything throws;
      /// exceptionStr then carries the reason and files already stored stay stored.
      /// </summary>
      private int NewBinAppendices(SqlConnection connection, int workspaceId, int sysId, int formId, int subFormId, int entityId, int entityFPId, int userId, string name, IFormFileCollection files, out string exceptionStr)
      {
         exceptionStr = "";
         try
         {
            IDbConnection dapper = connection;
            Enroll user = GetUserOrGroupInfo(userId);
            // Execution continues with a null user, so the later read of user.ugName throws and
            // the outer catch replaces this message with the exception text.
            if (user == null)
               exceptionStr = "userInfo == null";


            // Appendix numbers are per object: the next free Id among rows with the same SysId,
            // FormId, ObjectId and ObjectFPId. Files in one call take consecutive numbers starting
            // here, so three files starting at 4 become 4, 5 and 6 and the method returns 6.
            int appendixNo = GetNextValue(connection, "__BinAppendix__", "Id",
               new string[] { "SysId", "FormId", "ObjectId", "ObjectFPId" },
               new string[] { sysId.ToString(), formId.ToString(), entityId.ToString(), entityFPId.ToString() });

            foreach (var file in files)
            {
               byte[] imageFileData;
               byte[] thumbnailData = null;
               // The extension is lower-cased with its dot removed, so "Photo.JPG" gives "jpg"; it
               // alone decides whether a thumbnail is attempted, not the file's contents.
               string fileExt = Path.GetExtension(file.FileName).ToLower().Replace(".", "");
               using (Stream stream = file.OpenReadStream())
               {
                  // The whole upload is read into memory because the same bytes are stored as the
                  // image and may be decoded for the thumbnail.
                  imageFileData = new byte[stream.Length];
                  stream.Read(imageFileData, 0, (int)stream.Length);
                  if (fileExt == "jpg" ||
                     fileExt == "jpeg" ||
                     fileExt == "png" ||
                     fileExt == "bmp")
                     try
                     {
                        // A file that fails to decode is caught below and keeps a null thumbnail;
                        // the file itself is still stored.
                        using (Image image = Image.FromStream(new MemoryStream(imageFileData)))
                        {
                           // Images narrower than 500 pixels reuse the original bytes as their
                           // thumbnail, so the thumbnail keeps the original format and size.
                           if (image.Width < 500)
                              thumbnailData = imageFileData;
                           else
                           {
                              int width = 500;
                              // Scales so the longer side becomes 500 while keeping the aspect
                              // ratio, using integer division. A 2000x1000 image gives 500x250; a
                              // 1000x2000 image first gives 500x1000, which the next check turns
                              // into 250x500.
                              int height = image.Height * 500 / image.Width;
                              if (width < height)
                              {
                                 height = 500;
                                 width = image.Width * 500 / image.Height;
                              }
                              using (Image newimage = new Bitmap(width, height))
                              {
                                 using (Graphics g = Graphics.FromImage(newimage))
                                 {
                                    g.DrawImage(image, 0, 0, width, height);
                                 }
                                 using (MemoryStream ms = new MemoryStream())
                                 {
                                    // Thumbnails that are resized are always re-encoded as JPEG at
                                    // quality 75, whatever the source format.
                                    var imageJpeg = GetEncoder(ImageFormat.Jpeg);
                                    var myEncoder = System.Drawing.Imaging.Encoder.Quality;

                                    var encoderParameters = new EncoderParameters(1);
                                    var myEncoderParameter = new EncoderParameter(myEncoder, 75L);
                                    encoderParameters.Param[0] = myEncoderParameter;
                                    newimage.Save(ms, imageJpeg, encoderParameters);
                                    thumbnailData = ms.ToArray();
                                 }
                              }
                           }
                        }
                     }
                     catch { }
               }
               // A blank name is replaced once with a title built from the current appendix
               // number; because name is then non-empty, every later file in the same call reuses
               // that same title.
               if (string.IsNullOrEmpty(name))
                  name = string.Format("پیوست شماره {0}", appendixNo);


               LanlafenImage lanlafenImage = new LanlafenImage
               {
                  ImageData = imageFileData,
                  FileName = file.FileName,
                  Ext = fileExt,
                  WsId = workspaceId,
                  SysId = sysId,
                  FormId = formId,
                  SubFormId = subFormId,
                  ObjectId = entityId,
                  ObjectFPId = entityFPId,
                  Thumbnail = thumbnailData,
                  UserId = userId,
                  UserName = _codepageService.toLanlafen(user.ugName),
                  IDate = DateTime.Now,
                  ITime = DateTime.Now,
                  Title = _codepageService.toLanlafen(name),
                  IDesc = _codepageService.toLanlafen("")
               };

               // On an error string the method returns 0 right away, leaving earlier files and
               // their appendix rows in place.
               LanlafenImage newImage = _imgDataAccessService.InsertImage(lanlafenImage, out exceptionStr);

               if (!string.IsNullOrEmpty(exceptionStr))
                  return 0;


               // When the insert returns null without an error, no appendix row is written and the
               // number is not advanced, so the next file reuses it.
               if (newImage != null)
               {
                  BinAppendix binAppendix = new BinAppendix
                  {
                     SysId = sysId,
                     FormId = formId,
                     SubFormId = subFormId,
                     ObjectId = entityId,
                     ObjectFPId = entityFPId,
                     Id = appendixNo,
                     ImageId = newImage.Id,
                     ImageGuid = newImage.ImageGuid,
                     _FileName = newImage.FileName,
                     _Ext = newImage.Ext,
                     _Title = newImage.Title,
                     _IDesc = newImage.IDesc,
                     UserId = newImage.UserId,
                     _UserName = newImage.UserName,
                     AuthorizedViewUserId = 0,
                     OldAppendixNo = 0,
                     IDate = newImage.IDate.ToString(),
                     ITime = newImage.ITime.ToString()
                  };

                  dapper.Execute(@"INSERT INTO __BinAppendix__ (
            SysId, 
            FormId, 
            SubFormId, 
            ObjectId,
            ObjectFPId, 
            Id, 
            ImageId, 
            ImageGuid, 
            FileName, 
            Ext, 
            Title, 
            IDesc, 
            UserId, 
            UserName, 
            AuthorizedViewUserId,
            OldAppendixNo,
            IDate, 
            ITime)
           VALUES (
            @SysId, 
            @FormId, 
            @SubFormId, 
            @ObjectId,
            @ObjectFPId,  
            @Id, 
            @ImageId, 
            @ImageGuid, 
            @FileName, 
            @Ext, 
            @Title, 
            @IDesc, 
            @UserId, 
            @UserName, 
            @AuthorizedViewUserId, 
            @OldAppendixNo,
            @IDate, 
            @ITime )", new { binAppendix.SysId, binAppendix.FormId, binAppendix.SubFormId, binAppendix.ObjectId, binAppendix.ObjectFPId,
                     binAppendix.Id, binAppendix.ImageId, binAppendix.ImageGuid, newImage.FileName, newImage.Ext, newImage.Title, newImage.IDesc,
                     binAppendix.UserId, newImage.UserName, binAppendix.AuthorizedViewUserId, binAppendix.OldAppendixNo, newImage.IDate, newImage.ITime });
                  // Advancing only after a successful insert keeps appendix numbers without gaps
                  // within one call.
                  appendixNo++;
               }
            }
            // With no files, or no stored file, this returns the starting number minus one.
            return appendixNo - 1;
         }
         catch (Exception ex)
         {
            exceptionStr = ex.ToString();
            return 0;
         }
      }

#if OLD_WIDGET_LAYOUT
      // Kept out of the build: this older version writes the widget columns of a layout that no
      // reader uses any more; api/dashboard/chart/{pageId} runs AddUrReportWidgetToDatabase
      // (WSDataAccessLayer.ReportWidget.cs), which writes the layout GetDashboardChartData reads.
      /// <summary>
      /// Creates a widget from a report chart and places it on one page of the user's dashboard.
      /// The arrays are joined with the class's separator constants into single text columns, and
      /// the new widget always starts with WidgetOrder 0.
      /// </summary>
      public async Task<LanlafenServiceResult<WebDashboardWidget>> SendChartToDashboard(int workspaceId, int fpId, int userId, int reportId, string chartType, string[] paramValues, string[] filterExpressions, string[] sortExpressions, int horizColumnFieldNo, int horizColumnFieldNo2, ChartDateGroupingMethod dateGroupingMethod, string[] verticalColumnFieldNos, string title, int pageId)
      {
         WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);


         using (SqlConnection connection = GetConnection(workspace))
         {
            await connection.OpenAsync();
            IDbConnection dapper = connection;
            int newId;

            // Widget Ids are global, MAX+1 over the whole table, unlike page Ids, which are
            // counted per user. Two calls running at the same time can read the same maximum.
            var newIdRes = await dapper.QuerySingleAsync<int>(
               $@"SELECT 1 + COALESCE((SELECT MAX([Id]) FROM __WebDashboardWidget__), 0)");
            newId = newIdRes;

            WebDashboardWidget newWidget = new WebDashboardWidget
            {
               Id = newId,
               Title = title,
               ReportChartId = reportId,
               WidgetOrder = 0,
               ChartType = chartType,
               ParamValues = string.Join(ParamValueSeprator, paramValues),
               FieldValues = "",
               FilterExpressions = string.Join(FilterExpressionSeparator, filterExpressions),
               FilterCodes = "",
               SortExpressions = string.Join(SortExpressionSeparator, sortExpressions),
               HorizColumnFieldNo = horizColumnFieldNo,
               VerticalColumnFieldNos = string.Join(VertColumnFieldNoSeprator, verticalColumnFieldNos),
               DateGroupingMethod = dateGroupingMethod,
               HorizColumnFieldNo2 = horizColumnFieldNo2
            };

            // Numeric fields are written straight into the SQL text, while text fields go through
            // Dapper parameters bound from newWidget's properties.
            await dapper.ExecuteAsync(@"INSERT INTO __WebDashboardWidget__ (
                                                                        [Id], [Title], [ReportChartId], [WidgetOrder], 
                                                                        [ChartType], [ParamValues], [FieldValues], 
                                                                        [FilterExpressions], [FilterCodes], [SortExpressions], 
                                                                        [HorizColumnFieldNo], [VerticalColumnFieldNos], [DateGroupingMethod],
                                                                        [HorizColumnFieldNo2]
                                                                       ) VALUES (
                                                                        " + $@"
{newWidget.Id}, --Id
@Title, --Title" + $@"
{newWidget.ReportChartId}, --ReportChartId
{newWidget.WidgetOrder}, --WidgetOrder
@ChartType, --ChartType
@ParamValues, --ParamValues
@FieldValues, --FieldValues
@FilterExpressions, --FilterExpressions
@FilterCodes, --FilterCodes 
@SortExpressions, --SortExpressions
{newWidget.HorizColumnFieldNo}, --HorizColumnFieldNo
@VerticalColumnFieldNos, --VerticalColumnFieldNos
{(int)newWidget.DateGroupingMethod}, --DateGroupingMethod
{newWidget.HorizColumnFieldNo2} --HorizColumnFieldNo2
)", newWidget);

            // The link row ties the widget to the user and page. Both inserts run on one
            // connection without a transaction, so a failure here leaves a widget with no page.
            await dapper.ExecuteAsync($@"INSERT INTO __WebDashboardPageWidget__ ([UserId],[PageId],[WidgetId])
                                                            VALUES({userId},{pageId},{newWidget.Id})");

            return new LanlafenServiceResult<WebDashboardWidget>(newWidget, "");
         }
      }
#endif
      public async Task<LanlafenServiceResult<WebDashboardPage[]>> GetUserDashboardPages(int workspaceId, int userId)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);

            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapper = connection;
               var pages = (await dapper.QueryAsync<WebDashboardPage>($@"SELECT * FROM __WebDashboardPage__ WHERE UserId = {userId} ORDER BY PageOrder"));
               List<WebDashboardPage> result = new List<WebDashboardPage>(pages);
               if (result.Count == 0)
               {
                  WebDashboardPage firstPage = new WebDashboardPage
                  {
                     UserId = userId,
                     Id = 0,
                     Title = "پیش‌فرض",
                     PageOrder = 0,
                     LayoutType = "11"
                  };
                  await dapper.ExecuteAsync(
                        @"INSERT INTO __WebDashboardPage__ ( [UserId], [Id], [Title], [PageOrder], [LayoutType]) VALUES (" + Environment.NewLine +
                        $@"{firstPage.UserId}, --UserId{Environment.NewLine}" +
                        $@"{firstPage.Id}, --Id{Environment.NewLine}" +
                        $@"N'{firstPage.Title}', --Title{Environment.NewLine}" +
                        $@"{firstPage.PageOrder},-- PageOrder{Environment.NewLine}" +
                        $@"'{firstPage.LayoutType}'-- LayoutType{Environment.NewLine} )"
                  );
                  result.Add(firstPage);
               }
               return new LanlafenServiceResult<WebDashboardPage[]>(result.ToArray(), "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<WebDashboardPage[]>(null, ex.ToString());
         }
      }
      /// <summary>
      /// Same as GetUserDashboardPages without the current page. The default page with Id 0 is
      /// inserted only for a user who has no page at all.
      /// </summary>
      public async Task<LanlafenServiceResult<WebDashboardPage[]>> GetUserDashboardPagesExceptCurPage(int workspaceId, int userId, int curpageId)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);

            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapper = connection;
               var pages = (await dapper.QueryAsync<WebDashboardPage>($@"SELECT * FROM __WebDashboardPage__ WHERE UserId = {userId} AND Id<> {curpageId} ORDER BY PageOrder"));
               List<WebDashboardPage> result = new List<WebDashboardPage>(pages);
               if (result.Count == 0 && !(await dapper.QueryAsync<int>("SELECT Id FROM __WebDashboardPage__ WHERE UserId = @userId", new { userId })).Any())
               {
                  WebDashboardPage firstPage = new WebDashboardPage
                  {
                     UserId = userId,
                     Id = 0,
                     Title = "پیش‌فرض",
                     PageOrder = 0,
                     LayoutType = "11"
                  };
                  await dapper.ExecuteAsync(
                        @"INSERT INTO __WebDashboardPage__ ( [UserId], [Id], [Title], [PageOrder], [LayoutType]) VALUES (" + Environment.NewLine +
                        $@"{firstPage.UserId}, --UserId{Environment.NewLine}" +
                        $@"{firstPage.Id}, --Id{Environment.NewLine}" +
                        $@"N'{firstPage.Title}', --Title{Environment.NewLine}" +
                        $@"{firstPage.PageOrder},-- PageOrder{Environment.NewLine}" +
                        $@"'{firstPage.LayoutType}'-- LayoutType{Environment.NewLine} )"
                  );
                  result.Add(firstPage);
               }
               return new LanlafenServiceResult<WebDashboardPage[]>(result.ToArray(), "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<WebDashboardPage[]>(null, ex.ToString());
         }
      }
      /// <summary>
      /// Adds a page at the end of the user's order. Titles are trimmed and must be non-empty and
      /// unique per user; failures come back as a null page with a message instead of an exception.
      /// </summary>
      public async Task<LanlafenServiceResult<WebDashboardPage>> NewUserDashboardPage(int workspaceId, int userId, string title)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);
            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapper = connection;

               // A null title throws here and is reported through the catch as exception text.
               title = title.Trim();
               if (string.IsNullOrEmpty(title))
                  return new LanlafenServiceResult<WebDashboardPage>(null, "عنوان برگه خالی است.");

               var pagesResult = await dapper.QueryFirstOrDefaultAsync<WebDashboardPage>(
                  $@"SELECT * FROM __WebDashboardPage__ WHERE UserId = {userId} AND title = @Title", new { Title = title });

               if (pagesResult != null)
                  return new LanlafenServiceResult<WebDashboardPage>(null, "عنوان برگه تکراری است."); ;

               // Id and PageOrder are each MAX+1 within this user's pages, so a user whose only
               // page is the default (0, 0) gets Id 1 and PageOrder 1.
               int nNextId = await dapper.QuerySingleAsync<int>(
                  $@"SELECT 1 + COALESCE((SELECT MAX([Id]) FROM __WebDashboardPage__ WHERE UserId = {userId}), 0)");

               int nMaxPageOrder = await dapper.QuerySingleAsync<int>(
                  $@"SELECT 1 + COALESCE((SELECT MAX([PageOrder]) FROM __WebDashboardPage__ WHERE UserId = {userId}), 0)");

               WebDashboardPage newPage = new WebDashboardPage
               {
                  UserId = userId,
                  Id = nNextId,
                  Title = title,
                  PageOrder = nMaxPageOrder,
                  LayoutType = "11"
               };
               await dapper.ExecuteAsync(
                     @"INSERT INTO __WebDashboardPage__ ( [UserId], [Id], [Title], [PageOrder], [LayoutType]) VALUES (" + Environment.NewLine +
                     $@"{newPage.UserId}, --UserId{Environment.NewLine}" +
                     $@"{newPage.Id}, --Id{Environment.NewLine}" +
                     $@"@Title, --Title{Environment.NewLine}" +
                     $@"{newPage.PageOrder},-- PageOrder{Environment.NewLine}" +
                     $@"'{newPage.LayoutType}'-- LayoutType{Environment.NewLine} )",
                     new { Title = newPage.Title }
               );
               return new LanlafenServiceResult<WebDashboardPage>(newPage, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<WebDashboardPage>(null, ex.ToString());
         }
      }
      /// <summary>
      /// Deletes a page and its widget links, provided the user has at least two pages. The count
      /// does not check that the given Id exists, so a missing Id still returns true.
      /// </summary>
      public async Task<LanlafenServiceResult<bool>> DeleteUserDashboardPage(int workspaceId, int userId, int id)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);
            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapper = connection;
               int nPageCount = await dapper.QueryFirstOrDefaultAsync<int>(
                     $@"SELECT COUNT(*) FROM __WebDashboardPage__ WHERE UserId = {userId}");
               if (nPageCount <= 1)
                  return new LanlafenServiceResult<bool>(false, "تعداد برگه‌های کاربر نمی‌تواند از یک برگه کمتر باشد.");

               // Links are removed before the page. Widget rows in __WebDashboardWidget__ are not
               // deleted here.
               await dapper.ExecuteAsync(
                     $@"DELETE FROM __WebDashboardPageWidget__ WHERE [UserId] = {userId} AND PageId = {id}");
               await dapper.ExecuteAsync(
                     $@"DELETE FROM __WebDashboardPage__ WHERE [UserId] = {userId} AND Id = {id}");

               return new LanlafenServiceResult<bool>(true, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<bool>(false, ex.ToString());
         }
      }
      /// <summary>
      /// Renames a page under the same trimmed, non-empty, unique-per-user rule as
      /// NewUserDashboardPage; the page being renamed is excluded from the duplicate check.
      /// </summary>
      public async Task<LanlafenServiceResult<bool>> ChangeUserDashboardPageTitle(int workspaceId, int userId, int id, string title)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);
            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapper = connection;
               title = title.Trim();
               if (string.IsNullOrEmpty(title))
                  return new LanlafenServiceResult<bool>(false, "عنوان برگه خالی است.");

               var pagesResult = await dapper.QueryFirstOrDefaultAsync<WebDashboardPage>(
                  $@"SELECT * FROM __WebDashboardPage__ WHERE Id <> {id} AND UserId = {userId} AND title = @Title", new { Title = title });

               if (pagesResult != null)
                  return new LanlafenServiceResult<bool>(false, "عنوان برگه تکراری است.");

               await dapper.ExecuteAsync(
                     $@"UPDATE __WebDashboardPage__ SET [Title] = @Title WHERE [UserId] = {userId} AND Id = {id}", new { Title = title });

               return new LanlafenServiceResult<bool>(true, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<bool>(false, ex.ToString());
         }
      }
      /// <summary>
      /// Swaps PageOrder with the nearest page in the chosen direction; "up" means toward a smaller
      /// PageOrder. At either end there is no neighbour and a failure message is returned.
      /// </summary>
      public async Task<LanlafenServiceResult<bool>> MoveUserDashboardPage(int workspaceId, int userId, int id, bool up)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);
            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapper = connection;

               var page = await dapper.QueryFirstOrDefaultAsync<WebDashboardPage>(
                  $@"SELECT * FROM __WebDashboardPage__ WHERE Id = {id} AND UserId = {userId}");

               if (page == null)
                  return new LanlafenServiceResult<bool>(false, "برگه یافت نشد.");

               var replacePageOrderWith = await dapper.QueryFirstOrDefaultAsync<WebDashboardPage>(
                  $@"SELECT * FROM __WebDashboardPage__  WHERE UserId = {userId} AND PageOrder {(up ? "<" : ">")} {page.PageOrder} ORDER BY PageOrder {(up ? "DESC" : "ASC")}");

               if (replacePageOrderWith == null)
                  return new LanlafenServiceResult<bool>(false, "انتقال انجام‌پذیر نیست.");

               // The two updates swap the values read earlier. They run without a transaction, so
               // if the second fails both pages share one PageOrder.
               await dapper.ExecuteAsync(
                  $@"UPDATE __WebDashboardPage__ SET [PageOrder] = {page.PageOrder} WHERE [UserId] = {userId} AND Id = {replacePageOrderWith.Id}");

               await dapper.ExecuteAsync(
                  $@"UPDATE __WebDashboardPage__ SET [PageOrder] = {replacePageOrderWith.PageOrder} WHERE [UserId] = {userId} AND Id = {page.Id}");

               return new LanlafenServiceResult<bool>(true, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<bool>(false, ex.ToString());
         }
      }
      public async Task<LanlafenServiceResult<bool>> SetUserDashboardPageLayout(int workspaceId, int userId, int id, string layout)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);
            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapper = connection;

               await dapper.ExecuteAsync(
                  $@"UPDATE __WebDashboardPage__ SET [LayoutType] = @Layout WHERE [UserId] = {userId} AND Id = {id}", new { Layout = layout });

               return new LanlafenServiceResult<bool>(true, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<bool>(false, ex.ToString());
         }
      }
      /// <summary>
      /// Swaps WidgetOrder with the nearest widget on the same page in the chosen direction. New
      /// widgets all start at order 0, and widgets with equal order are never chosen by the strict
      /// comparison, so they cannot be reordered against each other.
      /// </summary>
      public async Task<LanlafenServiceResult<bool>> MoveWidget(int workspaceId, int id, int userId, bool up)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);
            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapper = connection;

               // QuerySingleOrDefault throws if the widget has more than one link row for this
               // user.
               var pageWidget = await dapper.QuerySingleOrDefaultAsync<WebDashboardPageWidget>(
                  $@"SELECT * FROM __WebDashboardPageWidget__ WHERE WidgetId = {id} AND UserId = {userId}");

               if (pageWidget == null)
                  return new LanlafenServiceResult<bool>(false, "برگهٔ‌ حاوی ابزارک یافت نشد.");

               var widget = await dapper.QuerySingleOrDefaultAsync<WebDashboardWidget>(
                  $@"SELECT * FROM __WebDashboardWidget__ WHERE Id = {pageWidget.WidgetId}");

               // The neighbour is searched among this user's widgets on the same page; page Ids
               // are numbered per user.
               var replacePageOrderWith = await dapper.QueryFirstOrDefaultAsync<WebDashboardWidget>(
                  $@"SELECT * FROM __WebDashboardWidget__  
                     WHERE Id IN (SELECT WidgetId FROM  __WebDashboardPageWidget__ WHERE PageId = {pageWidget.PageId} AND UserId = @userId) 
                     AND WidgetOrder {(up ? "<" : ">")} {widget.WidgetOrder}
                     ORDER BY WidgetOrder {(up ? "DESC" : "ASC")}", new { userId });

               if (replacePageOrderWith == null)
                  return new LanlafenServiceResult<bool>(false, "انتقال انجام‌پذیر نیست.");

               await dapper.ExecuteAsync(
                  $@"UPDATE __WebDashboardWidget__ SET [WidgetOrder] = {widget.WidgetOrder} WHERE Id = {replacePageOrderWith.Id}");

               await dapper.ExecuteAsync(
                  $@"UPDATE __WebDashboardWidget__ SET [WidgetOrder] = {replacePageOrderWith.WidgetOrder} WHERE Id = {widget.Id}");

               return new LanlafenServiceResult<bool>(true, "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<bool>(false, ex.ToString());
         }
      }
      /// <summary>
      /// Returns the Ids of the user's report charts in ascending order, or null with a message
      /// when the workspace cannot be loaded.
      /// </summary>
      public async Task<Tuple<int[], string>> GetUserDashboardCharts(int workspaceId, int userId)
      {
         try
         {
            string exceptionStr;
            WorkSpace workspace = GetWorkspaceInfo(workspaceId, out exceptionStr);
            if (workspace != null)
            {
               using (SqlConnection connection = GetConnection(workspace))
               {
                  await connection.OpenAsync();
                  IDbConnection dapper = connection;
                  var ids = await dapper.QueryAsync<int>(
                     $@"SELECT Id FROM __WDUserReportChart__ WHERE UserId = {userId} ORDER BY Id");
                  return new Tuple<int[], string>(new List<int>(ids).ToArray(), "");
               }
            }
            else
               return new Tuple<int[], string>(null, "GetDashboardChartData::GetWorkspaceInfo : " + exceptionStr);
         }
         catch (Exception ex)
         {
            return new Tuple<int[], string>(null, ex.ToString());
         }
      }
      /// <summary>
      /// Lists one page's widgets for the user in WidgetOrder. Its SELECT * over the join also
      /// returns link columns, which Dapper ignores unless the model has matching properties.
      /// </summary>
      public async Task<LanlafenServiceResult<WebDashboardWidget[]>> GetUserDashboardWidgets(int workspaceId, int userId, int pageId)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);
            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapper = connection;

               var widgetsResult = await dapper.QueryAsync<WebDashboardWidget>(
                  $@"SELECT * FROM __WebDashboardWidget__ INNER JOIN __WebDashboardPageWidget__ ON Id = WidgetId WHERE UserId = {userId} AND PageId = {pageId} ORDER BY WidgetOrder");

               List<WebDashboardWidget> result = new List<WebDashboardWidget>(widgetsResult);
               return new LanlafenServiceResult<WebDashboardWidget[]>(result.ToArray(), "");
            }
         }
         catch (Exception ex)
         {
            return new LanlafenServiceResult<WebDashboardWidget[]>(null, ex.ToString());
         }
      }
      /// <summary>
      /// Deletes the widget only when this user has it on a page; otherwise it does nothing and
      /// still returns an empty string. The database deletes its link rows in
      /// __WebDashboardPageWidget__ and its own rows with it.
      /// </summary>
      public async Task<string> DeleteDashboardWidget(int workspaceId, int userId, int widgetId)
      {
         try
         {
            WorkSpace workspace = await GetWorkspaceAsync(workspaceId, false);
            using (SqlConnection connection = GetConnection(workspace))
            {
               await connection.OpenAsync();
               IDbConnection dapperConnection = connection;

               var widget = await dapperConnection.QueryFirstOrDefaultAsync<WebDashboardWidget>(
                  $@"SELECT * FROM __WebDashboardWidget__ WHERE Id = {widgetId} AND EXISTS(SELECT * FROM  __WebDashboardPageWidget__ WHERE WidgetId = {widgetId} AND UserId = {userId})");

               if (widget != null)
                  await dapperConnection.ExecuteAsync($@"DELETE FROM __WebDashboardWidget__ WHERE Id = {widgetId}");

               return "";
            }
         }
         catch (Exception ex)
         {
            return ex.ToString();
         }
      }
   }
}
