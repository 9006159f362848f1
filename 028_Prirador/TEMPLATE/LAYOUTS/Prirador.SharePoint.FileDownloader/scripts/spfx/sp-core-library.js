// Blank placeholder for SharePoint Framework's sp-core-library.js (Microsoft's, not shipped with the part).
