return function (element) { return element.src || ""; };
