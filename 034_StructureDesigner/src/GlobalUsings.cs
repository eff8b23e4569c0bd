// پنج فایلِ namespace StructureDesigner را به فایل‌های سراسری می‌رساند.
global using StructureDesigner;
