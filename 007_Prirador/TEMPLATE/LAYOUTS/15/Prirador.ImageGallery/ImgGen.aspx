<%@ Page Language="C#" Inherits="Prirador.ImageGallery.Layouts.Prirador.ImageGallery.ImgGen, Prirador.ImageGallery" %>
