using Dapper;
using System.Data.SqlClient;
using MinoTo;
using BaseServices.LanlafenImport.Models;
using BaseServices.LanlafenImport;
using Newtonsoft.Json;
using BaseServices.Models;
using ClosedXML.Excel;
using System.IO.Compression;
using System.IO.Pipes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using QRCoder;
using Microsoft.AspNetCore.Mvc;
using BaseServices.Models.Generic;
using Microsoft.AspNetCore.Identity;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.Linq.Expressions;
using BaseServices.Repository.Contract;
using MimeKit.Encodings;

namespace BaseServices
{
   public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
   {
   }
}
